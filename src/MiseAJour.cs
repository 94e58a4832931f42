/*
 * Checks a JSON document for a newer package for the current operating system, downloads its zip,
 * checks the size, SHA-256 and embedded product version, then swaps the running executable and
 * relaunches it. A MiseAJour instance keeps the last ETag and result between searches, while
 * downloading and replacing are static. The expected order is ChercherAsync, then PreparerAsync
 * with its result, then RemplacerEtRelancer with the returned path. The relaunched process
 * receives "--apres-maj" followed by the old process id, which is the pid text Nettoyer expects.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AnimationFacile
{
    /// <summary>Une version plus récente que celle qu'on utilise.</summary>
    public sealed record VersionDisponible(Version Version, Uri Adresse, long Taille, string Sha256);

    /// <summary>Tout ce qui tient la mise à jour : chercher, télécharger, vérifier, remplacer.</summary>
    public sealed class MiseAJour
    {
        /// <summary>Là où l'on demande l'information : le même endroit que la page des téléchargements.</summary>
        public const string SourceOfficielle = "https://mises-a-jour.example/version.json";

        /// <summary>La page des téléchargements.</summary>
        public const string PageTelechargement = "https://mises-a-jour.example/#telecharger";

        /// <summary>
        /// Name of the one zip entry extracted; it must sit at the archive root.
        /// </summary>
        private const string NomExe = "AnimationFacile.exe";
        /// <summary>
        /// Bounds the whole search, from sending through reading the body.
        /// </summary>
        static readonly TimeSpan DelaiRecherche = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Restarted before each read, so it limits a stalled download rather than the total
        /// download time.
        /// </summary>
        static readonly TimeSpan DelaiLecture = TimeSpan.FromSeconds(30);

        static readonly ProductInfoHeaderValue Agent = new("AnimationFacile",
            Normaliser(Assembly.GetExecutingAssembly().GetName().Version!).ToString(3));

        /// <summary>
        /// Buffered responses are capped at 1 MiB; time limits come from linked cancellation
        /// tokens, so the client timeout is disabled.
        /// </summary>
        static readonly HttpClient ClientLeger = new() { MaxResponseContentBufferSize = 1024 * 1024, Timeout = Timeout.InfiniteTimeSpan };

        static readonly HttpClient ClientFichier = new() { Timeout = Timeout.InfiniteTimeSpan };

        public static bool InstallationAutomatique => OperatingSystem.IsWindows();

        readonly Uri _source;
        string? _etag;      // le serveur garde sa réponse et renvoie « rien de neuf »
        VersionDisponible? _connue;   // ce que la dernière recherche a trouvé

        public MiseAJour(string source) => _source = new(source);

        /// <summary>Garde les trois premiers morceaux de la version ; le troisième vaut 0 s'il manque.</summary>
        public static Version Normaliser(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

        /// <summary>La version qu'on utilise là, en courant.</summary>
        public static Version Actuelle { get; } = Normaliser(Assembly.GetExecutingAssembly().GetName().Version!);

        /// <summary>Ce que dit le document officiel, ou <see langword="null"/> si la version qu'on a convient.</summary>
        public async Task<VersionDisponible?> ChercherAsync(CancellationToken annulation)
        {
            try
            {
                using CancellationTokenSource limite = CancellationTokenSource.CreateLinkedTokenSource(annulation);
                limite.CancelAfter(DelaiRecherche);
                using HttpRequestMessage requete = new(HttpMethod.Get, _source);
                requete.Headers.UserAgent.Add(Agent);
                // When the server answers 304 to this ETag, the stored result is returned without
                // parsing.
                if (_etag != null) requete.Headers.TryAddWithoutValidation("If-None-Match", _etag);
                using HttpResponseMessage reponse = await ClientLeger.SendAsync(requete, limite.Token);
                // _connue may be null here, meaning the last parse found nothing newer.
                if (reponse.StatusCode == HttpStatusCode.NotModified) return _connue;
                reponse.EnsureSuccessStatusCode();
                string texte = await reponse.Content.ReadAsStringAsync(limite.Token);
                _connue = Lire(texte);
                // The ETag is saved only after Lire succeeds, so a failed parse never makes a
                // later 304 reuse a stale result.
                _etag = reponse.Headers.ETag?.ToString();
                return _connue;
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                or JsonException or FormatException or OverflowException
                or ArgumentException or KeyNotFoundException or InvalidOperationException)
            {
                // Only the caller's own cancellation escapes as cancellation; the internal
                // 10-second timeout falls to the rule below.
                annulation.ThrowIfCancellationRequested();
                // The error propagates when _connue is null, whether no search has succeeded yet
                // or the last one found nothing newer; otherwise the previous finding is kept.
                if (_connue == null) throw;
                return _connue;
            }
        }

        VersionDisponible? Lire(string texte)
        {
            using JsonDocument doc = JsonDocument.Parse(texte);
            // Selects the package entry for this OS, with anything other than Windows or macOS
            // treated as linux.
            string cle = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "mac" : "linux";
            JsonElement paquet = doc.RootElement.GetProperty("paquets").GetProperty(cle);
            // Normalising makes "2.1" equal 2.1.0, so a published 2.1 against a running 2.1.0
            // returns null.
            Version version = Normaliser(Version.Parse(paquet.GetProperty("version").GetString()!));
            if (version <= Actuelle) return null;
            Uri adresse = new(paquet.GetProperty("adresse").GetString()!);
            long taille = paquet.GetProperty("taille").GetInt64();
            // Lowercased because TelechargerAsync compares against Convert.ToHexStringLower
            // output.
            string sha = paquet.GetProperty("sha256").GetString()!.ToLowerInvariant();
            // le serveur qui donne l'adresse est celui qu'on a consulté
            if (adresse.Scheme != Uri.UriSchemeHttps && !(adresse.IsLoopback && _source.IsLoopback)
                || adresse.Host != _source.Host
                || taille <= 0 || sha.Length != 64 || !sha.All(Uri.IsHexDigit)) return null;
            // Reached only if the address uses https, or both it and the source are loopback, its
            // host equals the source host, the size is positive, and the hash is 64 hex
            // characters.
            return new VersionDisponible(version, adresse, taille, sha);
        }

        /// <summary>
        /// Reçoit le nouveau .exe et le garde sans encore l'installer. Vérifie la taille, l'empreinte
        /// et la version du fichier avant de le remettre.
        /// </summary>
        public static async Task<string> PreparerAsync(VersionDisponible v, string dossierDonnees,
            IProgress<int> avancement, CancellationToken annulation)
        {
            // Throws before any directory or file is created if the process path is unknown.
            string cible = CheminExe();
            string dossier = Path.Combine(dossierDonnees, "maj");
            Directory.CreateDirectory(dossier);
            string zip = Path.Combine(dossier, "AnimationFacile.zip");
            // Extracted beside the running executable so the later move stays within one
            // directory.
            string nouveau = cible + ".nouveau";
            try
            {
                await TelechargerAsync(v, zip, avancement, annulation);
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    // FullName must match exactly, so a copy inside a subfolder is not accepted.
                    ZipArchiveEntry e = archive.Entries.FirstOrDefault(e => e.FullName == NomExe)
                        ?? throw new InvalidDataException("exe absent du paquet");
                    e.ExtractToFile(nouveau, true);
                }

                // Text after '+' is dropped; a remaining value Version.Parse rejects throws and
                // goes through the cleanup below.
                string? versionProduit = FileVersionInfo.GetVersionInfo(nouveau).ProductVersion?.Split('+')[0];
                // The version inside the file must equal the announced one and still be newer than
                // the running one.
                if (versionProduit == null || Normaliser(Version.Parse(versionProduit)) != v.Version
                    || v.Version <= Actuelle)
                {
                    throw new InvalidDataException("mauvaise version dans le paquet");
                }
                return nouveau;
            }
            catch
            {
                // Any failure, cancellation included, removes the partial executable; the zip is
                // removed in every case.
                Supprimer(nouveau);
                throw;
            }
            finally { Supprimer(zip); }
        }

        static async Task TelechargerAsync(VersionDisponible v, string zip,
            IProgress<int> avancement, CancellationToken annulation)
        {
            using HttpRequestMessage requete = new(HttpMethod.Get, v.Adresse);
            requete.Headers.UserAgent.Add(Agent);
            using CancellationTokenSource delai = CancellationTokenSource.CreateLinkedTokenSource(annulation);
            // Linked to the caller's token, so either the caller or a stall cancels the download.
            delai.CancelAfter(DelaiLecture);
            using HttpResponseMessage reponse = await ClientFichier.SendAsync(requete,
                HttpCompletionOption.ResponseHeadersRead, delai.Token);
            reponse.EnsureSuccessStatusCode();
            using IncrementalHash empreinte = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using Stream entree = await reponse.Content.ReadAsStreamAsync(delai.Token);
            using FileStream sortie = File.Create(zip);
            // 80 KiB buffer reused for every read.
            byte[] tampon = new byte[81920];
            long recu = 0;
            // Starts at -1 so the first chunk always reports.
            int pourcent = -1;
            while (true)
            {
                delai.CancelAfter(DelaiLecture);
                int n = await entree.ReadAsync(tampon, delai.Token);
                if (n == 0) break;
                recu += n;
                // Aborts as soon as more bytes arrive than announced, before hashing or writing
                // them.
                if (recu > v.Taille) throw new InvalidDataException("paquet trop gros");
                empreinte.AppendData(tampon, 0, n);
                await sortie.WriteAsync(tampon.AsMemory(0, n), delai.Token);
                // E.g. 40960 bytes received of 81920 gives 50; a report is sent only when the
                // whole percentage changes.
                int pour = (int)(recu * 100 / v.Taille);
                if (pour != pourcent) avancement.Report(pourcent = pour);
            }
            // A short body fails here even if no read timed out.
            if (recu != v.Taille || Convert.ToHexStringLower(empreinte.GetHashAndReset()) != v.Sha256)
                throw new InvalidDataException("empreinte différente");
        }

        /// <summary>Change le .exe en cours, puis lance une copie de soi-même.</summary>
        public static void RemplacerEtRelancer(string nouveau)
        {
            string cible = CheminExe();
            // The process id suffix lets Nettoyer find this file by pattern.
            string ancien = cible + ".ancien-" + Environment.ProcessId;
            // Moving the running file aside frees its name for the new executable.
            File.Move(cible, ancien);
            try
            {
                File.Move(nouveau, cible);
                ProcessStartInfo info = new(cible) { UseShellExecute = false };
                List<string> args = [.. Environment.GetCommandLineArgs().Skip(1)];
                int i = args.IndexOf("--apres-maj");   // pas plusieurs fois
                // Removes an earlier "--apres-maj" and the value after it, or only the flag when
                // it is last, so relaunches do not pile them up.
                if (i >= 0) args.RemoveRange(i, Math.Min(2, args.Count - i));
                foreach (string a in args) info.ArgumentList.Add(a);
                info.ArgumentList.Add("--apres-maj");
                // The new process receives this process's id to wait for it.
                info.ArgumentList.Add(Environment.ProcessId.ToString());
                Process.Start(info);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // Restores the original executable in its place before rethrowing.
                Supprimer(cible);
                File.Move(ancien, cible);
                Supprimer(nouveau);
                throw;                                     // la version d'avant marche toujours
            }
        }

        /// <summary>
        /// Efface les restes laissés par une installation automatique avant soi-même :
        /// l'ancien .exe (à la fermeture de celui-là), son paquet téléchargé et tout .nouveau.
        /// </summary>
        public static void Nettoyer(string pidAncien, string dossierDonnees)
        {
            // A pid that is not numeric skips the wait and goes straight to cleanup.
            if (int.TryParse(pidAncien, out int pid))
            {
                try
                {
                    using Process ancien = Process.GetProcessById(pid);
                    // Waits up to 8 seconds for the old process to exit so its executable can be
                    // deleted.
                    ancien.WaitForExit(8000);
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                    or System.ComponentModel.Win32Exception) { }
            }
            Supprimer(Path.Combine(dossierDonnees, "maj", "AnimationFacile.zip"));
            if (!EffacerRestes())
            {
                // Fire-and-forget retry: up to 30 more attempts one second apart, stopping once no
                // old executable remains.
                _ = Task.Run(async () =>
                {
                    for (int essai = 0; essai < 30 && !EffacerRestes(); essai++)
                        await Task.Delay(1000);
                });
            }
        }

        /// <summary>Efface .nouveau et .ancien-PID ; vrai quand il ne reste plus d'ancien .exe.</summary>
        static bool EffacerRestes()
        {
            try
            {
                string cible = CheminExe();
                string dossier = Path.GetDirectoryName(cible)!;
                Supprimer(cible + ".nouveau");
                // Matches any process id suffix, including leftovers from earlier updates.
                foreach (string a in Directory.GetFiles(dossier, Path.GetFileName(cible) + ".ancien-*"))
                    Supprimer(a);
                return Directory.GetFiles(dossier, Path.GetFileName(cible) + ".ancien-*").Length == 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidOperationException)
            {
                // Errors count as done so the retry loop stops rather than repeating.
                return true;
            }
        }

        static string CheminExe() => Environment.ProcessPath
            ?? throw new InvalidOperationException("chemin du programme inconnu");

        static void Supprimer(string fichier)
        {
            // Locked or protected files are left in place silently.
            try { File.Delete(fichier); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}

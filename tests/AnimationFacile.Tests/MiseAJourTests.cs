/*
 * Runs the update check and the package download against a local HTTP server that serves documents
 * by path with a SHA-256 ETag. The tests expect a newer version to be found and kept when the
 * server answers 304, no result for an equal version or for a package on another host, an
 * exception rather than null when the lookup fails, and a package whose hash differs to be refused
 * without leaving a file behind.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace AnimationFacile.Tests;

public class MiseAJourTests : Essai
{
    /// <summary>Un serveur HTTP sur 127.0.0.1 : un document par chemin avec son ETag ; un If-None-Match égal reçoit 304.</summary>
    private sealed class Serveur : IDisposable
    {
        private readonly HttpListener ecoute = new();
        public readonly Dictionary<string, byte[]> Documents = new();
        public readonly List<int> Reponses = new();
        public readonly string Adresse;

        public Serveur()
        {
            // Port 0 lets the system pick a free port; the listener is stopped right away so
            // HttpListener can take that port.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Adresse = $"http://127.0.0.1:{((IPEndPoint)libre.LocalEndpoint).Port}/";
            libre.Stop();
            ecoute.Prefixes.Add(Adresse);
            ecoute.Start();
            // Answers one request at a time in the background until GetContextAsync throws, as it
            // does once Dispose closes the listener.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = await ecoute.GetContextAsync(); }
                    catch (Exception) { return; }
                    using var reponse = c.Response;
                    if (!Documents.TryGetValue(c.Request.Url!.AbsolutePath, out byte[]? doc))
                        reponse.StatusCode = 404;
                    else
                    {
                        // The ETag is the quoted Base64 SHA-256 of the body, so it changes only
                        // when the document does; a matching If-None-Match gets 304 and no body.
                        string etag = "\"" + Convert.ToBase64String(SHA256.Create().ComputeHash(doc)) + "\"";
                        reponse.Headers["ETag"] = etag;
                        if (c.Request.Headers["If-None-Match"] == etag)
                            reponse.StatusCode = 304;
                        else
                            reponse.OutputStream.Write(doc, 0, doc.Length);
                    }
                    // Locked because this loop runs on another thread than the test that reads the
                    // codes.
                    lock (Reponses) Reponses.Add(reponse.StatusCode);
                }
            });
        }

        /// <summary>Le document des versions, le même pour chaque système.</summary>
        public string Version(string version, string adresse, long taille, string sha256)
        {
            string paquet = $"{{ \"version\": \"{version}\", \"adresse\": \"{adresse}\", \"taille\": {taille}, \"sha256\": \"{sha256}\" }}";
            // Same package under windows, mac and linux, so the test runs unchanged on any system.
            Documents["/version.json"] = Encoding.UTF8.GetBytes($"{{ \"paquets\": {{ \"windows\": {paquet}, \"mac\": {paquet}, \"linux\": {paquet} }} }}");
            return Adresse + "version.json";
        }

        public void Dispose() => ecoute.Close();
    }

    /// <summary>
    /// 64 characters, the length of a SHA-256 written in hex.
    /// </summary>
    private static readonly string Empreinte = new('a', 64);

    [Fact]
    public async Task TrouveLaVersionPlusRecenteEtLaGardeSurUn304()
    {
        using var serveur = new Serveur();
        var miseAJour = new MiseAJour(serveur.Version("9.9.9", serveur.Adresse + "paquet.zip", 1234, Empreinte));

        var trouvee = await miseAJour.ChercherAsync(CancellationToken.None);
        Assert.Equal(new VersionDisponible(new Version(9, 9, 9), new Uri(serveur.Adresse + "paquet.zip"), 1234, Empreinte), trouvee);

        var encore = await miseAJour.ChercherAsync(CancellationToken.None);
        Assert.Equal(trouvee, encore);
        // The second search has to send the ETag back and still return the same result from the
        // 304.
        Assert.Equal([200, 304], serveur.Reponses);
    }

    [Fact]
    public async Task NeDonneRienPourUneVersionPasPlusRecenteOuUnPaquetAilleurs()
    {
        using var serveur = new Serveur();
        string actuelle = MiseAJour.Actuelle.ToString(3);
        Assert.Null(await new MiseAJour(serveur.Version(actuelle, serveur.Adresse + "paquet.zip", 1234, Empreinte)).ChercherAsync(CancellationToken.None));
        // The package address is on another host than the version document, so no update is
        // offered.
        Assert.Null(await new MiseAJour(serveur.Version("9.9.9", "https://ailleurs.example/paquet.zip", 1234, Empreinte)).ChercherAsync(CancellationToken.None));

        // Une recherche qui échoue n'est pas prise pour « rien de neuf ».
        await Assert.ThrowsAsync<HttpRequestException>(() => new MiseAJour(serveur.Adresse + "absent.json").ChercherAsync(CancellationToken.None));
    }

    [Fact]
    public async Task PreparerRefuseUnPaquetDontLEmpreinteDiffere()
    {
        using var serveur = new Serveur();
        serveur.Documents["/paquet.zip"] = Encoding.UTF8.GetBytes("pas le bon paquet");
        // The 17 bytes served match the announced size of 17, so only the hash check can reject
        // the package.
        var v = new VersionDisponible(new Version(9, 9, 9), new Uri(serveur.Adresse + "paquet.zip"), 17, Empreinte);

        var refus = await Assert.ThrowsAsync<InvalidDataException>(() => MiseAJour.PreparerAsync(v, Reglages.DossierDonnees, new Progress<int>(), CancellationToken.None));
        Assert.Equal("empreinte différente", refus.Message);
        Assert.False(File.Exists(Path.Combine(Reglages.DossierDonnees, "maj", "AnimationFacile.zip")));
    }
}

using System.Buffers.Binary;
using System.IO.Compression;
using ImageMagick;

namespace AnimationFacile;

/// <summary>
/// APNG (Animated PNG) lues et écrites avec les outils de la BCL (<see cref="ZLibStream"/>) ;
/// ImageMagick ne sert qu'à décoder et composer les frames à la lecture.
/// </summary>
/// <remarks>
/// On n'écrit que des APNG « 8 bits, couleur directe avec ou sans alpha » (types 2 et 6), sans palette.
/// Les frames sont prises telles quelles : pas de diff entre frames (on choisit DISPOSE_OP_NONE, la
/// valeur la plus sûre), le code est plus court et le décodage plus fiable que d'optimiser les octets.
/// La lecture compose les frames sur un canevas en gérant les modes de fusion SOURCE/OVER et les
/// dispositions NONE, BACKGROUND et PREVIOUS ; une frame sans données d'image est ignorée.
/// </remarks>
public static class Apng
{
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    private static class Crc
    {
        private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int i = 0; i < 8; i++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        /// <summary>
        /// The CRC is chained: the caller starts with all bits set and inverts the result.
        /// </summary>
        public static uint Calculer(uint crc, ReadOnlySpan<byte> octets)
        {
            foreach (byte o in octets)
                crc = Table[(crc ^ o) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }

    /// <summary>Écrit une APNG à partir de frames RGBA décodées (largeur x hauteur, 4 octets/pixel).</summary>
    public static void Ecrire(Stream sortie, int largeur, int hauteur, IReadOnlyList<byte[]> images,
        IReadOnlyList<int> durees, int lectures, bool transparence, IProgress<int>? avancement = null,
        CancellationToken annuler = default)
    {
        // Le canal alpha est inutile si aucun pixel n'est transparent : type de couleur 2 au lieu de 6,
        // le fichier est un peu plus léger.
        int canaux = transparence ? 4 : 3;
        sortie.Write(Signature);
        byte[] ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, largeur);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), hauteur);
        ihdr[8] = 8;                       // bits par canal
        ihdr[9] = (byte)(transparence ? 6 : 2);  // RGBA / RGB
        Morceau(sortie, "IHDR", ihdr);

        byte[] actl = new byte[8];
        // num_frames counts every frame, the first included, because each one gets an fcTL.
        BinaryPrimitives.WriteInt32BigEndian(actl, images.Count);
        // 0 means loop forever, and a negative count is also sent as 0.
        BinaryPrimitives.WriteInt32BigEndian(actl.AsSpan(4), Math.Max(0, lectures));
        Morceau(sortie, "acTL", actl);

        // fcTL and fdAT share one sequence starting at 0. Frame 0 uses 0, frame 1 uses 1 and 2,
        // and frame 2 uses 3 and 4.
        int seq = 0;
        for (int i = 0; i < images.Count; i++)
        {
            annuler.ThrowIfCancellationRequested();
            byte[] fctl = new byte[26];
            BinaryPrimitives.WriteInt32BigEndian(fctl, seq++);
            BinaryPrimitives.WriteInt32BigEndian(fctl.AsSpan(4), largeur);
            BinaryPrimitives.WriteInt32BigEndian(fctl.AsSpan(8), hauteur);
            // x=0,y=0, delay_num sur 16 bits puis delay_den (1000 : millisecondes).
            BinaryPrimitives.WriteUInt16BigEndian(fctl.AsSpan(20), (ushort)Math.Clamp(durees[i], 1, 65535));
            BinaryPrimitives.WriteUInt16BigEndian(fctl.AsSpan(22), 1000);
            fctl[24] = 0; // dispose_op NONE
            fctl[25] = 0; // blend_op SOURCE : chaque frame remplace la zone au lieu de se superposer
            Morceau(sortie, "fcTL", fctl);

            byte[] img = Compresser(images[i], largeur, hauteur, canaux);
            // The first frame goes in IDAT, which is the still image shown by decoders that ignore
            // the animation.
            if (i == 0)
                Morceau(sortie, "IDAT", img);
            else
            {
                byte[] fdat = new byte[img.Length + 4];
                BinaryPrimitives.WriteInt32BigEndian(fdat, seq++);
                img.CopyTo(fdat, 4);
                Morceau(sortie, "fdAT", fdat);
            }
            // Progress runs from 20 to 99. With 4 frames it reports 39, 59, 79, 99.
            avancement?.Report(20 + (i + 1) * 79 / images.Count);
        }
        Morceau(sortie, "IEND", Array.Empty<byte>());
    }

    /// <summary>Filtrage adaptatif par ligne (plus petite somme des différences absolues) + zlib au plus fort.</summary>
    private static byte[] Compresser(byte[] rgba, int w, int h, int canaux)
    {
        int rangee = w * canaux;
        // Each row gets one extra leading byte for its filter type.
        byte[] brut = new byte[h * (rangee + 1)];
        byte[] prec = new byte[rangee], cour = new byte[rangee];
        byte[] arri = new byte[rangee], orig = new byte[rangee];
        for (int ligne = 0; ligne < h; ligne++)
        {
            // The source is always 4 bytes per pixel; in RGB mode alpha is dropped.
            int baseSrc = ligne * w * 4;
            if (canaux == 4)
                Buffer.BlockCopy(rgba, baseSrc, orig, 0, rangee);
            else
                for (int x = 0, d = 0; x < w; x++, d += 3, baseSrc += 4)
                {
                    orig[d] = rgba[baseSrc];
                    orig[d + 1] = rgba[baseSrc + 1];
                    orig[d + 2] = rgba[baseSrc + 2];
                }
            long meilleur = long.MaxValue;
            byte type = 0;
            for (byte t = 0; t <= 4; t++)
            {
                long score = 0;
                for (int x = 0; x < rangee; x++)
                {
                    // Predictions use unfiltered bytes. Bytes left of the first pixel count as 0,
                    // as does the row above the first row, since prec starts zeroed.
                    int a = x >= canaux ? orig[x - canaux] : 0;   // octet correspondant à gauche
                    int b = prec[x];                              // au-dessus
                    int c = x >= canaux ? prec[x - canaux] : 0;   // en diagonale
                    int pred = t switch
                    {
                        0 => 0,
                        1 => a,
                        2 => b,
                        3 => (a + b) >> 1,
                        _ => Paeth(a, b, c),
                    };
                    // Byte subtraction wraps modulo 256.
                    byte f = (byte)(orig[x] - pred);
                    cour[x] = f;
                    // A residue of 250 counts as 6.
                    score += f < 128 ? f : 256 - f; // distance signée, comme libpng
                }
                // Strict comparison makes a tie keep the lower filter type.
                if (score < meilleur)
                {
                    meilleur = score;
                    type = t;
                    Buffer.BlockCopy(cour, 0, arri, 0, rangee);
                }
            }
            int d0 = ligne * (rangee + 1);
            brut[d0] = type;
            Buffer.BlockCopy(arri, 0, brut, d0 + 1, rangee);
            // Permutation : la ligne courante devient la ligne du dessus de la suivante (pas de copie).
            (prec, orig) = (orig, prec);
        }
        using MemoryStream ms = new();
        // The zlib stream must be disposed before ToArray to flush its last block. leaveOpen keeps
        // the MemoryStream usable.
        using (ZLibStream zs = new(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            zs.Write(brut);
        return ms.ToArray();
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        // When distances are equal, the preference order is a, then b, then c.
        return pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
    }

    private static void Morceau(Stream s, string type, byte[] donnees)
    {
        Span<byte> tete = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(tete, donnees.Length);
        s.Write(tete);
        byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
        s.Write(t);
        s.Write(donnees);
        // The CRC covers the type and the data, not the length.
        uint crc = Crc.Calculer(Crc.Calculer(uint.MaxValue, t), donnees) ^ uint.MaxValue;
        Span<byte> c = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(c, crc);
        s.Write(c);
    }

    private static List<Morc> Morceaux(byte[] o)
    {
        List<Morc> liste = [];
        // Without the PNG signature, the list is empty, and Lire's First then throws
        // InvalidOperationException.
        if (o.Length < 8 || !o.AsSpan(0, 8).SequenceEqual(Signature)) return liste;
        int p = 8;
        // Each chunk needs 12 bytes of overhead. A truncated chunk ends the scan, and CRCs are
        // skipped, not checked.
        while (p + 12 <= o.Length)
        {
            int longueur = BinaryPrimitives.ReadInt32BigEndian(o.AsSpan(p));
            if (longueur < 0 || p + 12 + (long)longueur > o.Length) break;
            string type = System.Text.Encoding.ASCII.GetString(o, p + 4, 4);
            // Debut points to the data, after the length and the type.
            liste.Add(new Morc(type, p + 8, longueur));
            p += 12 + longueur;
            if (type == "IEND") break;
        }
        return liste;
    }

    /// <summary>Vrai si le fichier contient un chunk acTL (c'est donc une animation).</summary>
    public static bool EstAnime(string chemin)
    {
        try
        {
            using FileStream fs = File.OpenRead(chemin);
            // Les chunks d'animation précèdent IDAT : pas besoin de tout lire.
            byte[] tete = new byte[Math.Min(fs.Length, 64L * 1024)];
            fs.ReadExactly(tete);
            foreach (Morc m in Morceaux(tete))
            {
                if (m.Type == "acTL") return true;
                if (m.Type == "IDAT") return false;
            }
        }
        catch { }
        // Any read error also gives false.
        return false;
    }

    /// <summary>Décode les frames d'une APNG en bitmaps complètement composés + leur durée.</summary>
    public static List<(MagickImage Image, int DureeMs)> Lire(string chemin)
    {
        byte[] o = File.ReadAllBytes(chemin);
        List<Morc> morceaux = Morceaux(o);
        Morc ihdr = morceaux.First(m => m.Type == "IHDR");
        if (ihdr.Longueur < 13) throw new InvalidDataException("IHDR trop court");
        int largeur = BinaryPrimitives.ReadInt32BigEndian(o.AsSpan(ihdr.Debut));
        int hauteur = BinaryPrimitives.ReadInt32BigEndian(o.AsSpan(ihdr.Debut + 4));
        // The size is capped at 100 million pixels.
        if (largeur <= 0 || hauteur <= 0 || (long)largeur * hauteur > 100_000_000) throw new InvalidDataException("taille impossible");

        // Chunks communs à toutes les frames (palette, transparence...), à rejouer devant les IDAT
        // extraits des fdAT.
        List<Morc> communs = morceaux.Where(m => m.Type is "PLTE" or "tRNS" or "gAMA" or "cHRM" or "sRGB" or "iCCP" or "sBIT").ToList();

        List<(MagickImage Image, int DureeMs)> resultat = [];
        MagickImage toile = new(MagickColors.Transparent, (uint)largeur, (uint)hauteur);
        try
        {
            for (int i = 0; i < morceaux.Count; i++)
            {
                if (morceaux[i].Type != "fcTL") continue;
                if (morceaux[i].Longueur < 26) throw new InvalidDataException("fcTL trop court");
                ReadOnlySpan<byte> fc = o.AsSpan(morceaux[i].Debut, 26);
                int lf = BinaryPrimitives.ReadInt32BigEndian(fc[4..]);
                int hf = BinaryPrimitives.ReadInt32BigEndian(fc[8..]);
                int x = BinaryPrimitives.ReadInt32BigEndian(fc[12..]);
                int y = BinaryPrimitives.ReadInt32BigEndian(fc[16..]);
                // La zone de la frame doit tenir dans le canevas.
                if (lf <= 0 || hf <= 0 || x < 0 || y < 0 || (long)x + lf > largeur || (long)y + hf > hauteur)
                    throw new InvalidDataException("zone de frame impossible");
                ushort numD = BinaryPrimitives.ReadUInt16BigEndian(fc[20..]);
                ushort denD = BinaryPrimitives.ReadUInt16BigEndian(fc[22..]);
                int dispose = fc[24];
                int blend = fc[25];
                // A denominator of 0 means hundredths of a second. For example, 1/30 s gives 33
                // ms.
                int duree = (int)Math.Round(numD * 1000.0 / (denD == 0 ? 100 : denD));

                // Données d'image de cette frame : les IDAT qui suivent, ou les fdAT (numéro de
                // séquence de 4 octets à retirer).
                using MemoryStream donnees = new();
                for (int j = i + 1; j < morceaux.Count && morceaux[j].Type != "fcTL"; j++)
                {
                    if (morceaux[j].Type == "IDAT") donnees.Write(o, morceaux[j].Debut, morceaux[j].Longueur);
                    else if (morceaux[j].Type == "fdAT" && morceaux[j].Longueur >= 4) donnees.Write(o, morceaux[j].Debut + 4, morceaux[j].Longueur - 4);
                }
                // A frame without data adds no entry and skips its dispose step.
                if (donnees.Length == 0) continue;

                using MemoryStream seule = new();
                seule.Write(Signature);
                // The original IHDR is kept, bit depth and colour type included, with the frame's
                // size, so the frame decodes as a standalone PNG.
                byte[] hdrF = o.AsSpan(ihdr.Debut, 13).ToArray();
                BinaryPrimitives.WriteInt32BigEndian(hdrF, lf);
                BinaryPrimitives.WriteInt32BigEndian(hdrF.AsSpan(4), hf);
                Morceau(seule, "IHDR", hdrF);
                foreach (Morc m in communs) Morceau(seule, m.Type, o.AsSpan(m.Debut, m.Longueur).ToArray());
                Morceau(seule, "IDAT", donnees.ToArray());
                Morceau(seule, "IEND", []);

                using MagickImage cadre = new(seule.ToArray(), MagickFormat.Png);
                using MagickImage? precedent = dispose == 2 ? (MagickImage)toile.Clone() : null;

                // Fusion avec le canevas : SOURCE remplace la zone de la frame, OVER la superpose.
                if (blend == 0)
                {
                    using MagickImage efface = new(MagickColors.Transparent, (uint)lf, (uint)hf);
                    // SOURCE resets the frame area to transparent, then copies the frame in.
                    toile.Composite(efface, x, y, CompositeOperator.Copy);
                    toile.Composite(cadre, x, y, CompositeOperator.Copy);
                }
                else
                {
                    toile.Composite(cadre, x, y, CompositeOperator.Over);
                }
                // A clone is stored so later canvas changes don't alter it. The caller owns every
                // returned image.
                resultat.Add(((MagickImage)toile.Clone(), duree));

                // Disposition du canevas avant la frame suivante.
                if (dispose == 1)
                {
                    using MagickImage efface = new(MagickColors.Transparent, (uint)lf, (uint)hf);
                    toile.Composite(efface, x, y, CompositeOperator.Copy);
                }
                else if (dispose == 2 && precedent is not null)
                {
                    toile.Dispose();
                    // The current canvas is disposed before being replaced.
                    toile = (MagickImage)precedent.Clone();
                }
            }
        }
        catch
        {
            // On failure, frames already decoded are released before rethrowing.
            foreach (var (image, _) in resultat) image.Dispose();
            throw;
        }
        finally
        {
            // The canvas, possibly reassigned, is released on every path.
            toile.Dispose();
        }
        return resultat;
    }

    private record struct Morc(string Type, int Debut, int Longueur);
}

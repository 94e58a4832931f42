using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using ImageMagick;

namespace AnimationFacile;

/// <summary>Tout ce qui manipule les images : lire, composer, enregistrer.</summary>
public static class Moteur
{
    /// <summary>
    /// Frame durations in milliseconds; every duration read or written is clamped into this range.
    /// </summary>
    public const int DureeMin = 20, DureeMax = 60000;

    /// <summary>
    /// The extension chooses the decoder explicitly; .apng is read as PNG.
    /// </summary>
    private static readonly Dictionary<string, MagickFormat> Lecteurs = new()
    {
        [".png"] = MagickFormat.Png, [".apng"] = MagickFormat.Png,
        [".gif"] = MagickFormat.Gif,
        [".webp"] = MagickFormat.WebP,
        [".jpg"] = MagickFormat.Jpg, [".jpeg"] = MagickFormat.Jpg, [".jfif"] = MagickFormat.Jpg,
        [".bmp"] = MagickFormat.Bmp,
        [".tif"] = MagickFormat.Tif, [".tiff"] = MagickFormat.Tif,
        [".tga"] = MagickFormat.Tga,
        [".qoi"] = MagickFormat.Qoi,
        [".ico"] = MagickFormat.Ico,
        [".heic"] = MagickFormat.Heic, [".heif"] = MagickFormat.Heic,
        [".avif"] = MagickFormat.Avif,
    };
    public static IEnumerable<string> Extensions => Lecteurs.Keys;
    /// <summary>
    /// Judged by extension only, case-insensitive; the contents are not examined.
    /// </summary>
    public static bool EstImage(string chemin) => Lecteurs.ContainsKey(Path.GetExtension(chemin).ToLowerInvariant());

    static Moteur()
    {
        // Magick.NET refuses images wider or taller than 20000 px. The tests run this constructor
        // before they use Magick.NET.
        ResourceLimits.Width = ResourceLimits.Height = 20000;
    }

    /// <summary>Ouvre un fichier (image fixe ou animée : une trame par image du fichier).</summary>
    public static List<Trame> Ouvrir(string chemin, int dureeParDefaut)
    {
        var ext = Path.GetExtension(chemin).ToLowerInvariant();
        if (!Lecteurs.TryGetValue(ext, out var format))
            throw new NotSupportedException(ext);
        var nom = Path.GetFileNameWithoutExtension(chemin);
        var trames = new List<Trame>();

        // PNG animé : les trames sont lues par le lecteur maison Apng.Lire.
        if (format == MagickFormat.Png && Apng.EstAnime(chemin))
        {
            var maison = Apng.Lire(chemin);
            for (int i = 0; i < maison.Count; i++)
                trames.Add(new Trame { Image = maison[i].Image,
                                       Duree = Limiter(maison[i].DureeMs, dureeParDefaut),
                                       Nom = $"{nom} ({i + 1})" });
            if (trames.Count > 0) return trames;
            // (sans trame lue, le fichier passe par le lecteur commun)
        }

        using var collection = new MagickImageCollection(chemin,
            new MagickReadSettings { Format = format });

        // ICO : plusieurs tailles -> la plus grande
        if (format == MagickFormat.Ico)
        {
            // Largest pixel area wins; on a tie the first one is kept.
            var plusGrande = collection.OrderByDescending(i => i.Width * i.Height).First();
            trames.Add(new Trame { Image = plusGrande.Clone(), Duree = Limiter(dureeParDefaut, dureeParDefaut), Nom = nom });
            return trames;
        }

        // The "or" belongs to the pattern: Count > 1 && (Gif or WebP).
        bool animee = collection.Count > 1 && format is MagickFormat.Gif or MagickFormat.WebP;
        // Each frame becomes the full composed picture instead of a partial patch.
        if (animee) collection.Coalesce();

        for (int i = 0; i < collection.Count; i++)
        {
            var image = collection[i].Clone();
            // Applies the EXIF orientation so pixels match what viewers display.
            image.AutoOrient();
            int duree = dureeParDefaut;
            if (animee)
            {
                // Missing ticks per second means 100: a delay of 7 gives 70 ms.
                var fps = collection[i].AnimationTicksPerSecond <= 0 ? 100 : collection[i].AnimationTicksPerSecond;
                duree = (int)Math.Round(collection[i].AnimationDelay * 1000.0 / fps);
                // A zero delay becomes 100 ms, not the caller's default.
                if (duree <= 0) duree = 100;
            }
            trames.Add(new Trame { Image = image, Duree = Limiter(duree, dureeParDefaut),
                                    Nom = collection.Count > 1 ? $"{nom} ({i + 1})" : nom });
        }
        return trames;
    }

    /// <summary>
    /// Zero or negative takes the default, then clamps: 5 gives 20, 90000 gives 60000.
    /// </summary>
    private static int Limiter(int duree, int parDefaut)
        => Math.Clamp(duree <= 0 ? parDefaut : duree, DureeMin, DureeMax);

    // --- Composition ---------------------------------------------------

    /// <summary>L'image telle qu'elle apparaîtra dans l'animation.</summary>
    public static MagickImage Composer(IMagickImage<byte> source, Reglages r, double echelle = 1)
    {
        // echelle shrinks the whole canvas, for previews; never below 1 px.
        int w = Math.Max(1, (int)Math.Round(r.Largeur * echelle));
        int h = Math.Max(1, (int)Math.Round(r.Hauteur * echelle));
        var toile = new MagickImage(r.FondTransparent ? MagickColors.Transparent
                                                      : MagickColor.FromRgb(r.FondR, r.FondG, r.FondB),
                                    (uint)w, (uint)h);

        int sw = (int)source.Width, sh = (int)source.Height;
        // Ajuster fits inside and Remplir covers. For example, 400×300 into 200×200 gives 200×150
        // at dy 25 with Ajuster, and 267×200 at dx -33 with Remplir. Other placements only apply
        // echelle; Etirer ignores the factor.
        double facteur = r.Placement switch
        {
            Placement.Ajuster => Math.Min((double)w / sw, (double)h / sh),
            Placement.Remplir => Math.Max((double)w / sw, (double)h / sh),
            _                 => echelle,
        };
        int dw = r.Placement == Placement.Etirer ? w : Math.Max(1, (int)Math.Round(sw * facteur));
        int dh = r.Placement == Placement.Etirer ? h : Math.Max(1, (int)Math.Round(sh * facteur));
        // Offsets go negative when the image is larger, and the composite crops it.
        int dx = (w - dw) / 2, dy = (h - dh) / 2;

        // Same size: no resampling, so no Lanczos softening.
        if (dw == sw && dh == sh)
            toile.Composite(source, dx, dy, CompositeOperator.Over);
        else
        {
            using var copie = source.Clone();
            copie.FilterType = FilterType.Lanczos;
            copie.Resize(new MagickGeometry((uint)dw, (uint)dh) { IgnoreAspectRatio = true });
            toile.Composite(copie, dx, dy, CompositeOperator.Over);
        }
        if (!r.FondTransparent) toile.Alpha(AlphaAction.Off);   // fond opaque = pas d'alpha
        return toile;
    }

    // --- Enregistrement ------------------------------------------------

    /// <param name="avancement">Composition des trames (jusqu'à 60 %, 20 % en PNG), puis écriture du fichier jusqu'à 100 %.</param>
    public static void Enregistrer(IReadOnlyList<Trame> trames, Reglages r, Format format, string chemin,
                                   IProgress<int>? avancement = null, System.Threading.CancellationToken annuler = default)
    {
        if (trames.Count == 0) throw new InvalidOperationException("aucune image");
        // A negative count becomes 0, which for GIF loops forever.
        int lectures = Math.Max(0, r.Lectures);

        // Écriture dans un fichier provisoire, déplacé seulement une fois
        // terminé : un échec en cours d'écriture (disque plein, annulation,
        // crash) ne mutile pas une image déjà existante au même chemin.
        string provisoire = chemin + ".tmp";
        // The finally below removes the temporary file on failure; after the move there is nothing
        // left to remove.
        try
        {
        if (format == Format.Png)
        {
            // Le PNG animé est écrit par l'encodeur maison Apng.Ecrire,
            // à partir des pixels RGBA de chaque trame composée.
            var composees = new List<byte[]>();
            for (int i = 0; i < trames.Count; i++)
            {
                annuler.ThrowIfCancellationRequested();
                using var final = Composer(trames[i].Image, r);
                composees.Add(final.ToByteArray(MagickFormat.Rgba));
                // Integer steps: with 3 frames, 6, 13, 20.
                avancement?.Report((i + 1) * 20 / trames.Count);   // 0 à 20 %
            }
            using (var fichier = File.Create(provisoire))
                Apng.Ecrire(fichier, r.Largeur, r.Hauteur, composees,
                            [.. trames.Select(t => Math.Clamp(t.Duree, DureeMin, DureeMax))],
                            lectures, r.FondTransparent, avancement, annuler);
            // progression réelle pendant l'écriture du fichier
        }
        else
        {
            // GIF / WebP : Magick.NET. Ce qui ne peut pas s'exprimer dans le
            // format, il faut s'en occuper soi-même.
            using var collection = new MagickImageCollection();
            for (int i = 0; i < trames.Count; i++)
            {
                annuler.ThrowIfCancellationRequested();
                // Not disposed here: the collection owns it and disposes it.
                var final = Composer(trames[i].Image, r);
                int duree = Math.Clamp(trames[i].Duree, DureeMin, DureeMax);
                if (format == Format.Gif)
                {
                    final.AnimationTicksPerSecond = 100;                  // 1 tick = 10 ms
                    // Hundredths of a second: 35 ms gives 4 ticks. The 2-tick floor equals
                    // DureeMin.
                    final.AnimationDelay = (uint)Math.Max(2, Math.Round(duree / 10.0));
                    final.GifDisposeMethod = GifDisposeMethod.Background; // « jeter l'image précédente »
                    // Tramage : répartit l'erreur de quantification sur les
                    // pixels voisins -> les fondus lisses (conservent les nuances)
                    final.Quantize(new QuantizeSettings { Colors = r.FondTransparent ? 255u : 256u,
                        DitherMethod = r.Tramage ? DitherMethod.FloydSteinberg : DitherMethod.No });
                }
                else
                {
                    final.AnimationTicksPerSecond = 1000;
                    final.AnimationDelay = (uint)duree;                   // en millisecondes
                    final.GifDisposeMethod = GifDisposeMethod.Background; // clears behind the next frame
                    // Réglages WebP
                    final.Quality = (uint)Math.Clamp(r.WebpQualite, 1, 100);
                    final.Settings.SetDefine(MagickFormat.WebP, "lossless", r.WebpSansPerte);
                    final.Settings.SetDefine(MagickFormat.WebP, "method", 5);             // plus lent, mieux compressé
                    if (!r.WebpSansPerte)                  // en sans-perte, cette option est ignorée
                        final.Settings.SetDefine(MagickFormat.WebP, "alpha-quality", 100);
                }
                // Every frame carries the same loop count.
                final.AnimationIterations = (uint)lectures;
                collection.Add(final);
                avancement?.Report((i + 1) * 60 / trames.Count);   // 0 à 60 %
            }
            collection.Write(provisoire, format == Format.Gif ? MagickFormat.Gif : MagickFormat.WebP);
            // l'écriture du fichier : durée inconnue, pas de barre intermédiaire (60 -> 100)
        }
        // Overwrites an existing file only now that writing has succeeded.
        File.Move(provisoire, chemin, true);
        avancement?.Report(100);

        }
        finally { try { File.Delete(provisoire); } catch { } }
    }

    public static int EnregistrerImages(IReadOnlyList<Trame> trames, Reglages r, string dossier, string nom)
    {
        Directory.CreateDirectory(dossier);
        // At least 3 digits, more if needed: 1200 frames give "nom-0001.png", keeping name order
        // equal to frame order.
        int chiffres = Math.Max(3, trames.Count.ToString().Length);
        for (int i = 0; i < trames.Count; i++)
        {
            using var final = Composer(trames[i].Image, r);
            // Png32 always writes 8-bit RGBA, even for an opaque background.
            final.Write(Path.Combine(dossier, nom + "-" + (i + 1).ToString().PadLeft(chiffres, '0') + ".png"), MagickFormat.Png32);
        }
        return trames.Count;
    }

    /// <summary>Vignette pour la liste de l'application.</summary>
    public static Bitmap Miniature(IMagickImage<byte> image, int w, int h)
    {
        using var copie = image.Clone();
        copie.Depth = 8;   // EnBitmap lit 8 bits par canal (une image à 1 bit en donnerait moins)
        // Stretched to exactly w×h; keeping proportions is the caller's job.
        copie.Resize(new MagickGeometry((uint)Math.Max(1, w), (uint)Math.Max(1, h)) { IgnoreAspectRatio = true });
        return EnBitmap(copie);
    }

    /// <summary>Image Magick.NET vers Bitmap .NET (pour l'affichage dans l'interface).</summary>
    public static Bitmap EnBitmap(IMagickImage<byte> image)
    {
        int w = (int)image.Width, h = (int)image.Height;
        // BGRA bytes match the memory layout of Format32bppArgb on little-endian machines.
        byte[] pixels = image.ToByteArray(MagickFormat.Bgra);
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bmp.PixelFormat);
        try
        {
            // Row by row because Stride may include padding past w*4 bytes.
            for (int y = 0; y < h; y++)
                Marshal.Copy(pixels, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
        }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }

    /// <summary>Bitmap .NET (image collée du presse-papiers) vers Magick.NET.</summary>
    public static MagickImage DepuisBitmap(Image source)
    {
        // Redrawing into 32bpp ARGB turns any source format, indexed or 24-bit, into one layout.
        using var bmp = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp)) g.DrawImage(source, 0, 0, source.Width, source.Height);
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, bmp.PixelFormat);
        // Tightly packed, 4 bytes per pixel with no row padding, as ReadPixels expects.
        byte[] pixels = new byte[bmp.Width * bmp.Height * 4];
        try
        {
            for (int y = 0; y < bmp.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * bmp.Width * 4, bmp.Width * 4);
        }
        finally { bmp.UnlockBits(data); }
        var image = new MagickImage();
        // StorageType.Char means one byte per channel.
        image.ReadPixels(pixels, new PixelReadSettings((uint)bmp.Width, (uint)bmp.Height, StorageType.Char, PixelMapping.BGRA));
        return image;
    }
}

/*
 * Tests the image engine with small solid-colour frames: opening files, saving each animation
 * format and reading it back, saving frames as separate files, converting a pasted bitmap, and
 * composing onto the animation size for each placement. Pixels are checked within 8 levels per
 * channel, alpha included.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using ImageMagick;

namespace AnimationFacile.Tests;

public class MoteurTests : Essai
{
    private static readonly string[] Couleurs = ["red", "lime", "blue"];
    private static readonly int[] Durees = [100, 250, 40];

    /// <summary>Trois trames de 40 x 30, rouge, verte, bleue.</summary>
    private static List<Trame> Trames()
        => [.. Couleurs.Select((c, i) => new Trame { Image = new MagickImage(new MagickColor(c), 40, 30), Duree = Durees[i], Nom = c })];

    /// <summary>Vérifie que le pixel a la couleur attendue, à quelques niveaux près (le rééchantillonnage arrondit).</summary>
    private static void Couleur(string attendue, IMagickImage<byte> image, int x, int y)
    {
        using var pixels = image.GetPixels();
        var lue = pixels.GetPixel(x, y).ToColor()!;
        var voulue = new MagickColor(attendue);
        Assert.True(Math.Abs(lue.R - voulue.R) <= 8 && Math.Abs(lue.G - voulue.G) <= 8 && Math.Abs(lue.B - voulue.B) <= 8 && Math.Abs(lue.A - voulue.A) <= 8,
            $"({x},{y}) : {lue} au lieu de {attendue}");
    }

    [Fact]
    public void OuvreUneImageFixeEtLaPlusGrandeDUneIconeEtRefuseLeReste()
    {
        // A still PNG gives a single frame that takes the duration passed in, here 120.
        var fixe = Moteur.Ouvrir(Image("fixe.png", 40, 30), 120);
        Assert.Equal((40, 30, 120), (Assert.Single(fixe).Largeur, fixe[0].Hauteur, fixe[0].Duree));

        string icone = Path.Combine(Dossier, "icone.ico");
        // An icon holding 16, 48 and 32 pixel sizes; only the 48 pixel blue one is expected back,
        // checked at its centre.
        using (var tailles = new MagickImageCollection { new MagickImage(MagickColors.Red, 16, 16), new MagickImage(MagickColors.Blue, 48, 48), new MagickImage(MagickColors.Lime, 32, 32) })
            tailles.Write(icone, MagickFormat.Ico);
        var plusGrande = Assert.Single(Moteur.Ouvrir(icone, 100));
        Assert.Equal(48, plusGrande.Largeur);
        Couleur("blue", plusGrande.Image, 24, 24);

        File.WriteAllText(Path.Combine(Dossier, "texte.txt"), "texte");
        // A text file is refused with NotSupportedException, whereas a .png holding text fails
        // inside Magick.NET.
        Assert.Throws<NotSupportedException>(() => Moteur.Ouvrir(Path.Combine(Dossier, "texte.txt"), 100));
        File.WriteAllText(Path.Combine(Dossier, "abimee.png"), "pas une image");
        Assert.ThrowsAny<MagickException>(() => Moteur.Ouvrir(Path.Combine(Dossier, "abimee.png"), 100));
    }

    [Theory]
    [InlineData(Format.Gif, ".gif")]
    [InlineData(Format.Png, ".png")]
    [InlineData(Format.Webp, ".webp")]
    public void EnregistreUneAnimationQuiSeRelitTelleQuelle(Format format, string extension)
    {
        var reglages = new Reglages { Largeur = 80, Hauteur = 60, Lectures = 3 };
        string chemin = Path.Combine(Dossier, "animation" + extension);

        // Default Ajuster scales the 40 x 30 frames by 2 to exactly 80 x 60, so the centre pixel
        // shows the frame's own colour.
        Moteur.Enregistrer(Trames(), reglages.Copie(), format, chemin, new Progress<int>());

        // The 500 passed here must not show up: the durations read back are the saved 100, 250 and
        // 40.
        var relues = Moteur.Ouvrir(chemin, 500);
        Assert.Equal(Durees, relues.Select(t => t.Duree));
        for (int i = 0; i < relues.Count; i++)
        {
            Assert.Equal((80, 60), (relues[i].Largeur, relues[i].Hauteur));
            Couleur(Couleurs[i], relues[i].Image, 40, 30);
        }
        // Reads num_plays at offset 45, where it lies when acTL comes right after IHDR: 8
        // signature bytes, 25 of IHDR, 8 of acTL's header, 4 of num_frames.
        if (format == Format.Png)
            Assert.Equal(3, BinaryPrimitives.ReadInt32BigEndian(File.ReadAllBytes(chemin).AsSpan(45)));   // acTL : num_plays
        else
            using (var collection = new MagickImageCollection(chemin))
                Assert.Equal(3u, collection[0].AnimationIterations);
        Assert.Equal([chemin], Directory.GetFiles(Dossier));   // pas de .tmp
    }

    [Fact]
    public void LePngAnimeGardeLAlphaSurUnFondTransparentSeulementEtUneListeVideEstRefusee()
    {
        byte TypeDeCouleur(bool transparent)
        {
            string chemin = Path.Combine(Dossier, $"{transparent}.png");
            Moteur.Enregistrer(Trames(), new Reglages { Largeur = 40, Hauteur = 30, FondTransparent = transparent }, Format.Png, chemin);
            // Byte 25 is the IHDR colour type: 6 is truecolour with alpha, 2 truecolour without,
            // so an opaque background drops the alpha channel.
            return File.ReadAllBytes(chemin)[25];   // IHDR : type de couleur
        }
        Assert.Equal(6, TypeDeCouleur(true));
        Assert.Equal(2, TypeDeCouleur(false));

        Assert.Throws<InvalidOperationException>(() => Moteur.Enregistrer([], new Reglages(), Format.Gif, Path.Combine(Dossier, "vide.gif")));
    }

    [Fact]
    public void EnregistreChaqueImageALaTailleDeLAnimation()
    {
        string dossier = Path.Combine(Dossier, "images");
        Assert.Equal(3, Moteur.EnregistrerImages(Trames(), new Reglages { Largeur = 80, Hauteur = 60 }, dossier, "image"));

        string[] fichiers = Directory.GetFiles(dossier).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        // Names are the prefix plus a three-digit index from 001, which is why an ordinal sort
        // gives frame order.
        Assert.Equal(["image-001.png", "image-002.png", "image-003.png"], fichiers.Select(Path.GetFileName));
        for (int i = 0; i < fichiers.Length; i++)
        {
            using var image = new MagickImage(fichiers[i]);
            Assert.Equal((80u, 60u), (image.Width, image.Height));
            Couleur(Couleurs[i], image, 40, 30);
        }
    }

    [Fact]
    public void UneImageColleeGardeSesCouleursEtSaTransparence()
    {
        // One opaque red pixel and one blue pixel at alpha 128; pixel (1,0) is left unset.
        using var collee = new Bitmap(3, 2, PixelFormat.Format32bppArgb);
        collee.SetPixel(0, 0, Color.FromArgb(255, 255, 0, 0));
        collee.SetPixel(2, 1, Color.FromArgb(128, 0, 0, 255));

        using var image = Moteur.DepuisBitmap(collee);

        Assert.Equal((3u, 2u), (image.Width, image.Height));
        Couleur("red", image, 0, 0);
        // Blue stays at full strength at alpha 128 rather than being scaled by alpha, and the
        // unset pixel reads as transparent black.
        Couleur("#0000FF80", image, 2, 1);
        Couleur("#00000000", image, 1, 0);
    }

    [Theory]
    // Une image de 40 x 20, verte sur ses 6 premières colonnes, rouge ailleurs, dans une animation de 80 x 80 :
    // trois points, en haut au milieu, à gauche au milieu, et un peu plus à droite.
    [InlineData(Placement.Ajuster, false, "blue", "lime", "red")]
    [InlineData(Placement.Ajuster, true, "#00000000", "lime", "red")]
    [InlineData(Placement.Remplir, false, "red", "red", "red")]
    [InlineData(Placement.Etirer, false, "red", "lime", "red")]
    [InlineData(Placement.Centrer, false, "blue", "blue", "lime")]
    public void ComposeSelonLePlacement(Placement placement, bool transparent, string haut, string gauche, string droite)
    {
        using var source = new MagickImage(MagickColors.Red, 40, 20);
        using (var bande = new MagickImage(MagickColors.Lime, 6, 20))
            source.Composite(bande, 0, 0, CompositeOperator.Copy);
        var reglages = new Reglages { Largeur = 80, Hauteur = 80, Placement = placement, FondTransparent = transparent, FondR = 0, FondG = 0, FondB = 255 };

        // Expected colours, traced: Ajuster scales by 2 to 80 x 40 at y 20 to 60, so (40,4) is
        // background and lime covers x 0 to 12; Remplir scales by 4 to 160 x 80 and crops 40 from
        // each side, losing the lime; Etirer scales x by 2 and y by 4; Centrer puts the image
        // unscaled at x 20 to 60, y 30 to 50, lime on x 20 to 26.
        using var composee = Moteur.Composer(source, reglages);

        Assert.Equal((80u, 80u), (composee.Width, composee.Height));
        Couleur(haut, composee, 40, 4);
        Couleur(gauche, composee, 4, 40);
        Couleur(droite, composee, 22, 40);
    }
}

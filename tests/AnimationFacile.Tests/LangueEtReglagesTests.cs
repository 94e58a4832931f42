/*
 * Checks that the localizer reports no problem and falls back as expected, that saved settings
 * read back unchanged even after the window opens, and that file names sort by their numbers.
 */
using System.Globalization;
using System.Text;

namespace AnimationFacile.Tests;

public class LangueEtReglagesTests : Essai
{
    [Fact]
    public void LesLanguesSontCompletesEtSuiventLeChoix()
    {
        var rapport = new StringBuilder();
        // Verifier is expected to return 0; otherwise the report it filled becomes the failure
        // message.
        Assert.True(Localizer.Verifier(rapport) == 0, rapport.ToString());

        Localizer.Choisir("xx");
        Assert.Equal("en", Localizer.Code);

        // Restored in finally so that a failed assertion does not leave German for later tests.
        var avant = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Localizer.Choisir("");
            Assert.Equal("de", Localizer.Code);
        }
        finally { CultureInfo.CurrentUICulture = avant; }

        Localizer.Choisir("fr");
        // Under fr, 2.5 is expected to be written with a decimal comma.
        Assert.Equal("Image 2,5 sur 3", Localizer.Format("position", 2.5, 3));
        Assert.Equal("cle.absente", Localizer.Translate("cle.absente"));
    }

    [Fact]
    public void LesReglagesEnregistresRevientEtUnFichierIllisibleDonneLesDefauts()
    {
        var reglages = Reglages.Charger();
        reglages.Largeur = 123;
        reglages.Placement = Placement.Centrer;
        reglages.FondTransparent = false;
        reglages.Lectures = 3;
        reglages.FondR = 10;
        reglages.DossierImages = Dossier;
        reglages.Langue = "ja";
        reglages.Enregistrer();
        Assert.Equivalent(reglages, Reglages.Charger());

        // La fenêtre qui s'ouvre les montre sans les réécrire.
        using (new FenetrePrincipale()) { }
        Assert.Equivalent(reglages, Reglages.Charger());

        // Text that is not JSON makes Charger fall back to a fresh Reglages with its defaults.
        File.WriteAllText(Path.Combine(Reglages.DossierDonnees, "reglages.json"), "{ pas du JSON");
        Assert.Equivalent(new Reglages(), Reglages.Charger());
    }

    [Fact]
    public void LOrdreNaturelSuitLesNumeros()
    {
        List<string> noms = ["image10.png", "image2.png", "image1.png", "b.png", "A.png"];
        noms.Sort(new OrdreNaturel());
        Assert.Equal(["A.png", "b.png", "image1.png", "image2.png", "image10.png"], noms);
    }
}

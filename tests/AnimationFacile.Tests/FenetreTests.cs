/*
 * Writes five 40 x 30 images, odd ones red and even ones blue, then expects each non-empty line of
 * the window's button report to begin with OK.
 */
namespace AnimationFacile.Tests;

public class FenetreTests : Essai
{
    [Fact]
    public void LesBoutonsFontCeQuIlsDisent()
    {
        for (int i = 1; i <= 5; i++)
            Image($"image{i}.png", 40, 30, i % 2 == 0 ? "blue" : "red");

        using var fenetre = new FenetrePrincipale();
        fenetre.Show();
        Application.DoEvents();
        string[] lignes = fenetre.EssaiBoutons(Dossier).Split(['\n'], StringSplitOptions.RemoveEmptyEntries);

        Assert.NotEmpty(lignes);
        Assert.All(lignes, l => Assert.StartsWith("OK", l));
    }
}

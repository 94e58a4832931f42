using System.Runtime.CompilerServices;
using ImageMagick;

namespace AnimationFacile.Tests;

/// <summary>Chaque essai a son dossier temporaire et des réglages neufs (Mono relit XDG_CONFIG_HOME à chaque appel).</summary>
public abstract class Essai : IDisposable
{
    /// <summary>
    /// A new folder per test, since xUnit creates a fresh instance for each one.
    /// </summary>
    protected readonly string Dossier = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "af-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Settings are written under the test folder, never to the user's real configuration.
    /// </summary>
    protected Essai() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dossier, "config"));

    /// <summary>Une image unie de la couleur donnée, écrite dans le dossier de l'essai.</summary>
    protected string Image(string nom, uint largeur, uint hauteur, string couleur = "red")
    {
        string chemin = Path.Combine(Dossier, nom);
        using var image = new MagickImage(new MagickColor(couleur), largeur, hauteur);
        image.Write(chemin);
        return chemin;
    }

    /// <summary>Le chargement des bibliothèques natives du programme passe avant tout usage de Magick.NET par les essais.</summary>
    [ModuleInitializer]
    internal static void ChargerLeProgramme() => RuntimeHelpers.RunModuleConstructor(typeof(Moteur).Module.ModuleHandle);

    public void Dispose()
    {
        // Removes the variable rather than restoring an earlier value. Deletion is best effort.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        try { Directory.Delete(Dossier, true); } catch (IOException) { }
    }
}

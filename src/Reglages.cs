using System.Text.Json;

namespace AnimationFacile;

/// <summary>Les réglages de l'utilisateur, gardés en JSON dans le dossier du programme (données d'application).</summary>
public sealed class Reglages
{
    public int Largeur { get; set; } = 400;
    public int Hauteur { get; set; } = 300;
    public Placement Placement { get; set; } = Placement.Ajuster;
    public bool FondTransparent { get; set; } = true;
    public byte FondR { get; set; } = 255;
    public byte FondG { get; set; } = 255;
    public byte FondB { get; set; } = 255;
    /// <summary>Nombre de lectures de l'animation ; 0 : sans fin.</summary>
    public int Lectures { get; set; }
    public bool Tramage { get; set; } = true;
    public bool WebpSansPerte { get; set; } = true;
    public int WebpQualite { get; set; } = 80;
    public int DureeParDefaut { get; set; } = 100;
    public string? DossierImages { get; set; }
    public string? DossierEnregistrer { get; set; }
    /// <summary>Code de la langue choisie ; vide : celle du système.</summary>
    public string Langue { get; set; } = "";

    /// <summary>Le dossier du programme dans les données d'application de l'utilisateur.</summary>
    public static string DossierDonnees
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AnimationFacile");

    private static string Fichier => Path.Combine(DossierDonnees, "reglages.json");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Les réglages enregistrés ; ceux par défaut si le fichier manque ou ne se lit pas.</summary>
    public static Reglages Charger()
    {
        try
        {
            return JsonSerializer.Deserialize<Reglages>(File.ReadAllText(Fichier)) ?? new Reglages();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Reglages();
        }
    }

    public void Enregistrer()
    {
        try
        {
            Directory.CreateDirectory(DossierDonnees);
            File.WriteAllText(Fichier, JsonSerializer.Serialize(this, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Une copie, pour un enregistrement en arrière-plan pendant que l'on change les réglages.</summary>
    public Reglages Copie() => (Reglages)MemberwiseClone();
}

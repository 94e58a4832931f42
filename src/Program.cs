namespace AnimationFacile;

/// <summary>Le départ : la langue enregistrée, puis la fenêtre principale.</summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Localizer.Choisir(Reglages.Charger().Langue);
        ApplicationConfiguration.Initialize();
        Application.Run(new FenetrePrincipale());
    }
}

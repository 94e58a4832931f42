namespace AnimationFacile;

/// <summary>
/// Le départ : la langue enregistrée, puis la fenêtre principale.
/// <c>--source-maj ADRESSE</c> : le document des mises à jour à consulter (par défaut, l'adresse officielle) ;
/// <c>--apres-maj PID</c> : donné par la version d'avant après une mise à jour, dont on efface les restes.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        string? sourceMaj = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--source-maj") sourceMaj = args[i + 1];
            else if (args[i] == "--apres-maj") MiseAJour.Nettoyer(args[i + 1], Reglages.DossierDonnees);
        }

        Localizer.Choisir(Reglages.Charger().Langue);
        ApplicationConfiguration.Initialize();
        Application.Run(new FenetrePrincipale(sourceMaj));
    }
}

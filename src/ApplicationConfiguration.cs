internal static class ApplicationConfiguration
{
    /// <summary>Équivalent manuel de ApplicationConfiguration.Initialize : styles visuels, rendu de texte GDI+ désactivé, mise à l'échelle haute résolution par moniteur.</summary>
    public static void Initialize()
    {
        // This must run before the first window is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}

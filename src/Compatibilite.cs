using System.IO.Compression;

namespace AnimationFacile;

/// <summary>Mode de mise à l'échelle haute résolution (.NET seulement ; .NET Framework le prend du manifeste).</summary>
internal enum HighDpiMode
{
    PerMonitorV2,
}

/// <summary>Ce que le code demande et que .NET Framework 4.8 n'a pas : l'équivalent le plus proche.</summary>
internal static class Compatibilite
{
    extension(Application)
    {
        /// <summary>Sans effet : Mono n'a pas de modes de mise à l'échelle.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(FolderBrowserDialog dialogue)
    {
        /// <summary>Sans effet : la boîte de .NET Framework montre la description dans la fenêtre.</summary>
        public bool UseDescriptionForTitle
        {
            get => false;
            set { }
        }
    }

    extension(CompressionLevel)
    {
        /// <summary>La plus forte compression que .NET Framework connaisse.</summary>
        public static CompressionLevel SmallestSize => CompressionLevel.Optimal;
    }
}

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace AnimationFacile;

/// <summary>
/// Sous Mono (Linux), libgdiplus (tout le dessin de Windows Forms) et Magick.Native ont chacun leurs copies
/// de glib, gobject, cairo et fontconfig, et Mono charge toute bibliothèque native avec RTLD_GLOBAL : celle
/// qui arrive en second se lie aux copies de l'autre et le programme s'arrête (« cannot register existing
/// type 'gchar' », ou un plantage dans cairo). On les charge donc soi-même dès le chargement de l'assembly,
/// avant tout code : libgdiplus d'abord, puis Magick.Native avec RTLD_DEEPBIND, qui garde ses propres copies.
/// </summary>
internal static class ChargementNatif
{
    private const int RtldNow = 2, RtldDeepBind = 8, RtldGlobal = 0x100;

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string fichier, int mode);

    [ModuleInitializer]
    internal static void Charger()
    {
        if (Type.GetType("Mono.Runtime") is null || !RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return;
        dlopen("libgdiplus.so.0", RtldNow | RtldGlobal);
        // AppDomain.BaseDirectory n'est pas encore connu à ce moment : le dossier de l'assembly.
        string dossier = Path.GetDirectoryName(typeof(ChargementNatif).Assembly.Location)!;
        string architecture = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        dlopen(Path.Combine(dossier, $"libMagick.Native-Q8-{architecture}.dll.so"), RtldNow | RtldDeepBind);
    }
}

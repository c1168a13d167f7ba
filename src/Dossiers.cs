using System.IO;
using System.Runtime.InteropServices;

namespace DalleZo;

/// <summary>Les dossiers de l’application.</summary>
public static class Dossiers
{
    /// <summary>Le dossier de l’application dans les données locales de l’utilisateur.</summary>
    public static string App { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalleZo");

    /// <summary>Le dossier de données du moteur WebView2.</summary>
    public static string Moteur => Path.Combine(App, "WebView2");

    /// <summary>Les pages servies au moteur.</summary>
    public static string Pages => Path.Combine(App, "pages");

    /// <summary>Le dossier temporaire des mises à jour.</summary>
    public static string MisesAJour => Path.Combine(Path.GetTempPath(), "DalleZo-maj");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

    /// <summary>
    /// Le dossier Téléchargements de l’utilisateur, ou à défaut « Downloads » dans son profil.
    /// </summary>
    public static string Telechargements()
    {
        Guid idTelechargements = new("374DE290-123F-4565-9164-39C4925E467B"); // FOLDERID_Downloads
        // A missing shell32 or entry point falls through to the profile fallback instead of
        // throwing.
        try
        {
            // Zero is success, and any other result uses the profile fallback.
            if (SHGetKnownFolderPath(ref idTelechargements, 0, IntPtr.Zero, out var ptr) == 0)
            {
                // The shell allocates the string with the COM allocator, so it is freed in every
                // case, even when the path is empty.
                try
                {
                    var chemin = Marshal.PtrToStringUni(ptr);
                    if (chemin is { Length: > 0 }) return chemin;
                }
                finally { Marshal.FreeCoTaskMem(ptr); }
            }
        }
        catch (Exception x) when (x is DllNotFoundException or EntryPointNotFoundException) { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }
}

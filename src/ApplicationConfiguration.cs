// ApplicationConfiguration.cs : initialisation avant le premier formulaire.
//
// Le DPI est par moniteur v2 : le logiciel reste net quand on déplace sa fenêtre
// entre un écran standard et un 4K.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(
            System.Windows.Forms.HighDpiMode.PerMonitorV2);
    }
}

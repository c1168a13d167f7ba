using System.Runtime.InteropServices;

namespace DalleZo;

internal static class Program
{
    /// Passe le droit de passer au premier plan au processus désigné
    /// (-1 : à tout processus).
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    [STAThread]
    private static void Main()
    {
        // Une seule fenêtre Écrin Studio par session : une seconde instance
        // passe la main au programme en place puis s'efface.
        using var mutex = new Mutex(true, "Local\\DalleZo-une-seule", out var premiere);

        // La seconde instance demande le premier plan par ce signal.
        using var reveil = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\DalleZo-premier-plan");
        if (!premiere)
        {
            // Called before Set so the running instance is allowed to take the foreground. Without
            // this, Windows would only flash its taskbar button.
            AllowSetForegroundWindow(-1);
            // This is an AutoReset event, so each Set wakes the listening thread exactly once.
            reveil.Set();
            return;
        }

        var journal = new Journal(Dossiers.App);

        // Exceptions on the UI thread are logged through ThreadException and the app keeps
        // running. Exceptions on other threads only reach the log as fatal.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
            journal.Ecrire("erreur imprévue : " + e.Exception.GetType().Name + " — " + e.Exception.Message);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            journal.Ecrire("erreur fatale : " + (e.ExceptionObject as Exception)?.GetType().Name);

        ApplicationConfiguration.Initialize();
        using var fenetre = new FenetrePrincipale();
        // L'écoute part quand la fenêtre existe ; tant que son handle n'est pas
        // créé, les signaux sont ignorés.
        new Thread(() =>
        {
            // The loop exits only once the window is disposed, or when BeginInvoke fails because
            // the handle is gone. Otherwise it waits forever, and being a background thread it
            // does not keep the process alive.
            while (reveil.WaitOne())
            {
                if (fenetre.IsDisposed)
                    return;
                if (!fenetre.IsHandleCreated)
                    continue;
                try
                {
                    // BeginInvoke runs the call on the UI thread, which owns the window.
                    fenetre.BeginInvoke(new Action(fenetre.RamenerAuPremierPlan));
                }
                catch (InvalidOperationException)
                {
                    return;
                }
            }
        }) { IsBackground = true, Name = "premier-plan" }.Start();
        Application.Run(fenetre);
    }
}

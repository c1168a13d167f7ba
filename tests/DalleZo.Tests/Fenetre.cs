using System.Diagnostics;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalleZo.Tests;

/// <summary>
/// La vraie FenetrePrincipale sur un fil STA (sous Xvfb), observée par le remplaçant de WebView2 :
/// son adresse, la source montrée, la ligne d'état ; les gestes passent par sa ligne de saisie.
/// </summary>
public sealed class Fenetre : IDisposable
{
    /// <summary>
    /// Un seul fil de fenêtres pour tout le processus : le WinForms de Mono n'en reprend pas un
    /// second (les suites des await iraient au premier).
    /// </summary>
    private static readonly Control Fil = Demarrer();

    private readonly FenetrePrincipale f;
    private readonly WebView2 web;

    private static Control Demarrer()
    {
        Control? c = null;
        var fil = new Thread(() => { c = new Control(); c.CreateControl(); Application.Run(); }) { IsBackground = true };
        fil.SetApartmentState(ApartmentState.STA);
        fil.Start();
        Attendre(() => c is { IsHandleCreated: true }, "fil des fenêtres");
        return c!;
    }

    private Fenetre()
    {
        f = (FenetrePrincipale)Fil.Invoke(() => { var x = new FenetrePrincipale(); x.Show(); return x; });
        web = Lire(() => f.Controls.OfType<WebView2>().Single());
        Attendre(() => Lire(() => web.CoreWebView2 is not null), "moteur prêt");
    }

    public static Fenetre Ouvrir() => new();

    public T Lire<T>(Func<T> lire) => (T)Fil.Invoke(lire);

    /// <summary>Un geste, sans attendre : il peut ouvrir un dialogue modal.</summary>
    public void Faire(Action a) => Fil.BeginInvoke(a);

    public CoreWebView2 Moteur => web.CoreWebView2;
    public string Source => Lire(() => web.CoreWebView2.Source);
    public string Page => Lire(() => string.Join("\n", web.Controls.OfType<TextBox>().Select(t => t.Text)));
    public string Statut => Lire(() => web.Controls.OfType<Label>().Single().Text);
    public string Bandeau => Lire(() => string.Join("\n", f.Controls.OfType<Panel>().Where(p => p.Visible)
        .SelectMany(p => p.Controls.OfType<Label>()).Select(l => l.Text)));
    public bool Ouverte => Lire(() => !f.IsDisposed && f.Visible);

    public void Saisir(string texte) => Faire(() => web.Saisir(texte));

    /// <summary>Clique l'entrée de menu qui porte ce titre (sans « &amp; »).</summary>
    public void Menu(string titre) => Faire(() => Entree(titre).PerformClick());

    public bool MenuVisible(string titre) => Lire(() => Entree(titre).Available);

    private ToolStripMenuItem Entree(string titre) => f.MainMenuStrip!.Items.OfType<ToolStripMenuItem>()
        .SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>())
        .Single(i => i.Text.Replace("&", "") == titre);

    /// <summary>Attend le dialogue ouvert, appuie sur <paramref name="bouton"/> et rend son texte.</summary>
    public string Repondre(string bouton)
    {
        Form? d = null;
        Attendre(() => (d = Lire(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != f && x.Visible))) is not null, "dialogue ouvert");
        var texte = Lire(() => string.Join("\n", Tous(d!).OfType<Label>().Select(l => l.Text)));
        Faire(() => Tous(d!).OfType<Button>().Single(b => b.Text == bouton).PerformClick());
        // Libéré, pas seulement caché : ShowDialog est revenu, le geste suivant ne tombe pas dans sa boucle.
        Attendre(() => Lire(() => d!.IsDisposed), "dialogue fermé");
        return texte;
    }

    private static IEnumerable<Control> Tous(Control c) => c.Controls.Cast<Control>().SelectMany(e => Tous(e).Prepend(e));

    public static void Attendre(Func<bool> condition, string quoi, int secondes = 20)
    {
        var fin = DateTime.UtcNow.AddSeconds(secondes);
        while (!condition() && DateTime.UtcNow < fin) { Thread.Sleep(100); }
        Assert.True(condition(), quoi);
    }

    public void Dispose()
    {
        Faire(() => { if (!f.IsDisposed) { f.Close(); } });
        for (var i = 0; i < 100 && Lire(() => !f.IsDisposed); i++) { Thread.Sleep(100); }
    }
}

/// <summary>Le remplaçant du cloud, en HTTP sur le port de DALLEZO_URL.</summary>
public sealed class Nuage : IDisposable
{
    private readonly Process p = Remplacant.Lancer("Cloud", $"--http {Banc.PortCloud}", "127.0.0.1", Banc.PortCloud);

    /// <summary>Une session pour ce compte, ouverte dans la fenêtre comme on le fait sur la page de connexion.</summary>
    public static void Connecter(Fenetre f, string compte)
    {
        Fenetre.Attendre(() => f.Source.StartsWith("http://localhost"), "page du cloud");
        f.Saisir($"/connexion?compte={compte}@maison-orlane.example");
        Fenetre.Attendre(() => f.Source.EndsWith("/studio") || f.Source.EndsWith("/studio/"), "connecté");
    }

    public void Dispose() => Remplacant.Arreter(p);
}

/// <summary>
/// Deux boxes (stubs/Box) dans l'espace réseau que .ci/run prépare : celle du parc (NVX-2041-B3)
/// en 10.77.0.2, une neuve en 10.77.0.3.
/// </summary>
public sealed class Boxes : IDisposable
{
    public const string DuParc = "10.77.0.2:8000", Neuve = "10.77.0.3:8000";

    private readonly Process parc = Remplacant.Lancer("Box", "--adresse 10.77.0.2 --serie NVX-2041-B3 --nom Atelier --empreinte b3a1c7e2", "10.77.0.2", 8000);
    private readonly Process neuve = Remplacant.Lancer("Box", "--adresse 10.77.0.3 --empreinte 5e1f0a2c", "10.77.0.3", 8000);

    public void ArreterLaBoxDuParc() => Remplacant.Arreter(parc);

    public void Dispose()
    {
        Remplacant.Arreter(parc);
        Remplacant.Arreter(neuve);
    }
}

internal static class Remplacant
{
    public static Process Lancer(string nom, string arguments, string hote, int port)
    {
        var sortie = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var config = Path.GetFileName(Path.GetDirectoryName(sortie));
        var dll = Path.GetFullPath(Path.Combine(sortie, "../../../../../stubs", nom, "bin", config!, "net10.0", nom + ".dll"));
        var (fichier, debut) = hote == "127.0.0.1" ? ("dotnet", "") : ("ip", "netns exec dallezo-essai-boxes dotnet ");
        var p = Process.Start(new ProcessStartInfo(fichier, $"{debut}\"{dll}\" {arguments}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        p.OutputDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        Fenetre.Attendre(() =>
        {
            try { using var c = new TcpClient(hote, port); return true; }
            catch (SocketException) { return false; }
        }, nom + " prêt");
        return p;
    }

    public static void Arreter(Process p)
    {
        if (p.HasExited) { return; }
        p.Kill();
        p.WaitForExit();
    }
}

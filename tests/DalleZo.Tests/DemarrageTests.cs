using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace DalleZo.Tests;

/// <summary>Le programme lancé sans cloud : la fenêtre s'ouvre sur la page hors ligne.</summary>
public class DemarrageTests
{
    static DemarrageTests() => Banc.Preparer();

    private static T Sur<T>(Form f, Func<T> lire) => (T)f.Invoke(lire);

    private static void Attendre(Func<bool> condition, string quoi)
    {
        for (var i = 0; i < 200 && !condition(); i++) { Thread.Sleep(100); }
        Assert.True(condition(), quoi);
    }

    [Fact]
    public void SansCloudLaFenetreOuvreLaPageHorsLigneEtSeRegenere()
    {
        FenetrePrincipale? f = null;
        var fil = new Thread(() => { f = new FenetrePrincipale(); Application.Run(f); });
        fil.SetApartmentState(ApartmentState.STA);
        fil.Start();
        Attendre(() => f is { IsHandleCreated: true }, "fenêtre créée");
        var web = Sur(f!, () => f!.Controls.OfType<WebView2>().Single());
        string Source() => Sur(f!, () => web.CoreWebView2?.Source ?? "");
        string Page() => Sur(f!, () => string.Join("\n", web.Controls.OfType<TextBox>().Select(t => t.Text)));
        string Statut() => Sur(f!, () => string.Join("\n", web.Controls.OfType<Label>().Select(t => t.Text)));
        try
        {
            Attendre(() => Source().EndsWith("/hors-ligne.html?v=1"), "page hors ligne");
            Attendre(() => Page().Contains("Pas encore d'habilitation locale sur ce PC"), "habilitation absente");
            Assert.Contains("Hors ligne", Page());
            Attendre(() => Statut().Contains("getElementById('prochaine')"), "compte à rebours");
            Sur(f!, () => { web.Saisir("{\"geste\":\"actualiser\"}"); return 0; });
            Attendre(() => Source().EndsWith("/hors-ligne.html?v=2"), "page régénérée");
            Assert.Contains("cloud injoignable au lancement (0)", File.ReadAllText(Path.Combine(Dossiers.App, "journal.log")));
            Assert.Contains($"localhost:{Banc.PortFerme}/api/moi", File.ReadAllText(Path.Combine(Dossiers.App, "trace.log")));
        }
        finally
        {
            Sur(f!, () => { f!.Close(); return 0; });
            fil.Join(10_000);
        }
        Assert.True(File.Exists(Path.Combine(Dossiers.App, "fenetre.json")));
    }
}

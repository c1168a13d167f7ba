using Xunit;

namespace DalleZo.Tests;

/// <summary>Le programme lancé sans cloud : la fenêtre s'ouvre sur la page hors ligne.</summary>
public class DemarrageTests
{
    static DemarrageTests() => Banc.Preparer();

    [Fact]
    public void SansCloudLaFenetreOuvreLaPageHorsLigneEtSeRegenere()
    {
        Banc.Vider();
        using (var f = Fenetre.Ouvrir())
        {
            // The first offline page carries v=1. A regenerated page must carry a different query.
            Fenetre.Attendre(() => f.Source.EndsWith("/hors-ligne.html?v=1"), "page hors ligne");
            Fenetre.Attendre(() => f.Page.Contains("Pas encore d'habilitation locale sur ce PC"), "habilitation absente");
            Assert.Contains("Hors ligne", f.Page);
            Fenetre.Attendre(() => f.Statut.Contains("getElementById('prochaine')"), "compte à rebours");
            var avant = f.Source;
            f.Saisir("{\"geste\":\"actualiser\"}");
            Fenetre.Attendre(() => f.Source != avant && f.Source.Contains("/hors-ligne.html?v="), "page régénérée");
            // The log and the trace must both show that the cloud was tried on the test port at
            // launch.
            Assert.Contains("cloud injoignable au lancement (0)", Banc.Lire(Path.Combine(Dossiers.App, "journal.log")));
            Assert.Contains($"localhost:{Banc.PortCloud}/api/moi", Banc.Lire(Trace.Chemin));
        }
        // The window file is checked after the window has closed.
        Assert.True(File.Exists(Path.Combine(Dossiers.App, "fenetre.json")));
    }
}

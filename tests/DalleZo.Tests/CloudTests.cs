using Xunit;

namespace DalleZo.Tests;

/// <summary>Les métiers qui parlent au cloud, par la vraie fenêtre et le remplaçant du cloud.</summary>
public class CloudTests
{
    /// <summary>
    /// The static constructor runs Banc.Preparer once for this class, before any test here touches
    /// the shared folders.
    /// </summary>
    static CloudTests() => Banc.Preparer();

    private static string Fichier(string nom) => Path.Combine(Dossiers.App, nom);

    /// <summary>Un PC neuf, la session d'un compte studio, la fenêtre rouverte une fois badge et parc gardés.</summary>
    private static Fenetre StudioAvecBadgeEtParc()
    {
        // This starts from an empty state, so no session, badge or fleet file is left over from
        // another test.
        Banc.Vider();
        // Only the second window is returned, and only once both files are on disk. The caller
        // owns it and must dispose it.
        using (var f0 = Fenetre.Ouvrir()) { Nuage.Connecter(f0, "marc"); }
        var f = Fenetre.Ouvrir();
        Fenetre.Attendre(() => File.Exists(Fichier("habilitation.json")) && File.Exists(Fichier("parc.json")), "badge et parc gardés");
        return f;
    }

    [Fact]
    public void LeDemarrageSuitLeCompte()
    {
        Banc.Vider();
        using var nuage = new Nuage();
        using (var f = Fenetre.Ouvrir())
        {
            // With no session, the first start must land on the cloud sign-in page.
            Fenetre.Attendre(() => f.Source.EndsWith("/connexion"), "sans session : la connexion");
            Nuage.Connecter(f, "invite");
        }
        using (var f = Fenetre.Ouvrir())
        {
            // The "invite" account has neither the studio nor the designer console. The alert must
            // be answered before the cloud page shows.
            Assert.Contains("ni la console concepteur", f.Repondre("OK"));
            Fenetre.Attendre(() => f.Source.EndsWith("/studio") && f.Page.Contains("aucun Écrin"), "ni l'un ni l'autre : la page du cloud");
            Nuage.Connecter(f, "marc");
        }
        using (var f = Fenetre.Ouvrir())
        {
            Fenetre.Attendre(() => f.Page.Contains("Mes Écrins — Maison Orlane"), "studio : Mes Écrins");
        }
    }

    [Fact]
    public void LeBadgeEtLeParcGardesServentHorsLigne()
    {
        // The cloud is disposed before the next window opens, so that window starts offline and
        // only the saved badge and fleet can fill its page.
        using (var nuage = new Nuage())
        using (StudioAvecBadgeEtParc()) { }
        using (var f = Fenetre.Ouvrir())
        {
            Fenetre.Attendre(() => f.Page.Contains("Accès local valable jusqu'au"), "badge valable");
            Assert.Contains("Maison Orlane", f.Page);
            Assert.Contains("NVX-2041-A7 · hors de ce réseau", f.Page);
            Assert.Contains("liste du ", f.Page);
        }
        // A badge whose expiry is two hours past must make the next start report it as expired,
        // not valid.
        new Habilitation(Dossiers.App).Enregistrer(new Badge("perime", DateTimeOffset.UtcNow.AddHours(-2).ToUnixTimeSeconds(), "Maison Orlane"));
        using (var f = Fenetre.Ouvrir())
        {
            Fenetre.Attendre(() => f.Page.Contains("Habilitation locale expirée le"), "badge expiré");
        }
    }

    [Fact]
    public void UnCompteSansStudioOuUnAutreCompteEffaceLeBadge()
    {
        using var nuage = new Nuage();
        // Signing in again as an account without a studio, then reopening, must delete both saved
        // files.
        using (var f = StudioAvecBadgeEtParc()) { Nuage.Connecter(f, "invite"); }
        using (var f = Fenetre.Ouvrir())
        {
            f.Repondre("OK");
            Fenetre.Attendre(() => !File.Exists(Fichier("habilitation.json")) && !File.Exists(Fichier("parc.json")), "badge et parc effacés");
        }
    }

    [Fact]
    public void LaPageHorsLigneRevientAuCloudQuandIlRepond()
    {
        Banc.Vider();
        using var f = Fenetre.Ouvrir();
        Fenetre.Attendre(() => f.Source.Contains("/hors-ligne.html"), "hors ligne");
        // The cloud starts only after the offline page is showing. The 30 s wait gives the
        // automatic retry time to notice it.
        using var nuage = new Nuage();
        Fenetre.Attendre(() => f.Source.EndsWith("/connexion"), "réessai automatique", 30);
        Assert.Contains("réseau revenu", Banc.Lire(Fichier("journal.log")));
    }

    [Fact]
    public void LaPageDuTunnelRecoitUnJetonNeuf()
    {
        Banc.Vider();
        // This is not a using declaration, so the cloud can be stopped midway and a fresh one
        // started with no session.
        var nuage = new Nuage();
        using var f = Fenetre.Ouvrir();
        try
        {
            Nuage.Connecter(f, "marc");
            f.Saisir("/studio/site/3f2b8c1e-5d7a-4e19-9c3b-2a6f0d8e4b17/configurer?serie=NVX-2041-A7");
            Fenetre.Attendre(() => f.Source.StartsWith("https://b-nvx-2041-a7.box.boitier.example/"), "page du tunnel");
            f.Saisir("{\"norvenix\":\"session\",\"corps\":\"expiree\"}");
            Fenetre.Attendre(() => System.Text.RegularExpressions.Regex.IsMatch(f.Statut, "norvenixRenouvelerSession\\(\"[0-9a-f]{32}\"\\)"), "jeton rendu");
        }
        finally { nuage.Dispose(); }
        // Le cloud relancé a oublié la session : il renvoie à sa connexion par une adresse relative,
        // et la page apprend qu'il n'y a pas de jeton.
        using var relance = new Nuage();
        Thread.Sleep(10_000); // une demande au plus toutes les 10 s
        f.Saisir("{\"norvenix\":\"session\",\"corps\":\"expiree\"}");
        Fenetre.Attendre(() => f.Statut.EndsWith("norvenixRenouvelerSession(null);"), "aucun jeton");
    }

    [Fact]
    public void LesReglesDeNavigationTriTelechargementsLiensEtFichiers()
    {
        Banc.Vider();
        using var nuage = new Nuage();
        using var f = Fenetre.Ouvrir();
        Nuage.Connecter(f, "marc");
        var dossier = Dossiers.Telechargements();
        // The expected path is computed before the download, so that it matches the name the
        // program will pick. The file is deleted afterwards so it cannot shift later names.
        var attendu = ClientCloud.CheminLibre(dossier, "guide-installation.pdf");
        f.Saisir("/studio/notices/guide-installation.pdf");
        Fenetre.Attendre(() => File.Exists(attendu), "notice enregistrée");
        Fenetre.Attendre(() => f.Bandeau.Contains("Enregistré dans Téléchargements : " + Path.GetFileName(attendu)), "bandeau");
        File.Delete(attendu);
        // Le gestionnaire du test vient après celui du programme : il voit sa décision.
        var annulee = new Dictionary<string, bool>();
        // The handler is added through f.Faire and the dictionary is only read through f.Lire, so
        // both run on the same side as the window.
        f.Faire(() => f.Moteur.NavigationStarting += (_, e) => annulee[e.Uri] = e.Cancel);
        foreach (var refuse in new[] { "https://fournisseur.example/ecrin", "file:///etc/passwd", "javascript:alert(1)" })
        {
            f.Saisir(refuse);
            Fenetre.Attendre(() => f.Lire(() => annulee.ContainsKey(refuse)), refuse);
            Assert.True(f.Lire(() => annulee[refuse]), refuse + " annulé");
        }
        // None of the refused addresses may have moved the page off the studio.
        Assert.EndsWith("/studio", f.Source);
    }

    [Fact]
    public void LaDeconnexionEffaceBadgeParcEtCookies()
    {
        using var nuage = new Nuage();
        using (var f = StudioAvecBadgeEtParc())
        {
            f.Menu("Se déconnecter");
            Fenetre.Attendre(() => f.Source.EndsWith("/connexion"), "retour à la connexion");
            Assert.False(File.Exists(Fichier("habilitation.json")));
            Assert.False(File.Exists(Fichier("parc.json")));
            // The cookie file must still exist but be emptied.
            Assert.Equal("", File.ReadAllText(Path.Combine(Dossiers.Moteur, "cookies.txt")));
        }
    }

    [Fact]
    public void LesMenus()
    {
        Banc.Vider();
        using var nuage = new Nuage();
        // The window is not disposed, because the "Quitter" menu closes it at the end.
        var f = Fenetre.Ouvrir();
        Nuage.Connecter(f, "marc");
        f.Menu("Imprimer…");
        Fenetre.Attendre(() => f.Statut == "window.print()", "impression");
        f.Menu("Notices");
        Fenetre.Attendre(() => f.Source.EndsWith("/studio#notices"), "notices");
        f.Saisir("/studio/site/00000000-0000-0000-0000-000000000000/configurer");
        Fenetre.Attendre(() => f.Page.Contains("Introuvable"), "autre page");
        f.Menu("Retour");
        Fenetre.Attendre(() => f.Source.EndsWith("/studio#notices"), "retour");
        f.Menu("Mes Écrins");
        Fenetre.Attendre(() => f.Source.EndsWith("/studio"), "Mes Écrins");
        f.Menu("Actualiser");
        // Sign-in, "Mes Écrins" and the refresh each load the studio address, so a third load
        // proves the refresh reloaded it.
        Fenetre.Attendre(() => Banc.Lire(Fichier("journal.log")).Split('\n').Count(l => l.EndsWith("page → " + Regles.UrlStudio)) >= 3, "actualisé");
        f.Menu("À propos d'Écrin Studio");
        Assert.Contains("remplaçant", f.Repondre("OK"));
        f.Menu("Quitter");
        Fenetre.Attendre(() => !f.Ouverte, "fermée");
    }
}

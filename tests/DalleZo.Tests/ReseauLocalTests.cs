/*
 * End-to-end tests that run box discovery, the app window and the Atelier against boxes started by
 * Boxes and a local cloud from Nuage. Most tests reset the app with Banc.Vider, sign in through
 * one window and then open a fresh window that must use the saved session. Disposing the Nuage
 * cuts the cloud, so the later steps exercise the offline page. Every wait goes through
 * Fenetre.Attendre polling, and the trace file serves as evidence of network reads.
 */
using System.Diagnostics;
using System.Net.Http;
using Xunit;

namespace DalleZo.Tests;

/// <summary>
/// La découverte, l'ouverture locale et l'Atelier, avec les boxes sur le réseau local que
/// .ci/run prépare (une paire veth vers un espace réseau à elles).
/// </summary>
public class ReseauLocalTests
{
    static ReseauLocalTests() => Banc.Preparer();

    /// <summary>
    /// This fleet id of the fleet box appears in the studio and admin URLs the tests expect.
    /// </summary>
    private const string IdDuParc = "8a91d4f0-2c6e-4b3a-b7d5-e0f1c2a39b84";

    /// <summary>
    /// The fully qualified DalleZo.Trace avoids the clash with this method's own name.
    /// </summary>
    private static string Trace() => Banc.Lire(DalleZo.Trace.Chemin);

    [Fact]
    public void LeChercheurTrouveLesBoxesEtOublieCelleQuiSeTait()
    {
        using var boxes = new Boxes();
        using var chercheur = new Chercheur();
        chercheur.Demarrer();
        Fenetre.Attendre(() => chercheur.Boxes.Count == 2, "les deux boxes");
        // A lowercase serial with spaces still finds the fleet box, and the hyphenated serial is
        // the one that must vanish later.
        Assert.Equal(Boxes.DuParc, chercheur.BoxLocale("nvx 2041 b3")!.Cle);
        Assert.False(chercheur.ParCle(Boxes.Neuve)!.Enregistree);
        boxes.ArreterLaBoxDuParc();
        var silence = Stopwatch.StartNew();
        Fenetre.Attendre(() => chercheur.Boxes.Count == 1, "la box muette oubliée", 120);
        // The silent box must be forgotten between 70 and 120 seconds after it stops, neither too
        // early nor never.
        Assert.InRange(silence.Elapsed.TotalSeconds, 70, 120);
        Assert.Null(chercheur.BoxLocale("NVX-2041-B3"));
    }

    [Fact]
    public void LaBoxDuParcSOuvreSurCeReseauAvecLeBadge()
    {
        Banc.Vider();
        using var boxes = new Boxes();
        using (var nuage = new Nuage())
        {
            // The login window is closed at once, so the next window relies only on the stored
            // badge.
            using (var f = Fenetre.Ouvrir()) { Nuage.Connecter(f, "marc"); }
            using (var f = Fenetre.Ouvrir())
            {
                Fenetre.Attendre(() => f.Page.Contains("Mes Écrins — "), "Mes Écrins");
                f.Menu("Actualiser");
                // After Actualiser, the status must show a reseau call that lists the fleet box's
                // address.
                Fenetre.Attendre(() => f.Statut.Contains("window.DalleZo.reseau([{") && f.Statut.Contains(Boxes.DuParc), "Mes Écrins reçoit le réseau");
                Fenetre.Attendre(() => new Habilitation(Dossiers.App).Jeton is not null, "badge");
                f.Saisir($"/studio/site/{IdDuParc}/configurer?serie=NVX-2041-B3");
                // The cloud's configure link is diverted to the box's local session URL, carrying
                // the stored badge token.
                Fenetre.Attendre(() => f.Source == $"http://{Boxes.DuParc}/studio/session?jeton={new Habilitation(Dossiers.App).Jeton}", "le lien du cloud ouvre la box");
            }
        }
        // The cloud is disposed by now, so this window shows the offline page.
        using (var f = Fenetre.Ouvrir())
        {
            Fenetre.Attendre(() => f.Page.Contains("data-geste=\"configurer\" data-serie=\"NVX-2041-B3\""), "Configurer sur la page hors ligne");
            f.Saisir("{\"geste\":\"configurer\",\"serie\":\"NVX-2041-B3\"}");
            Fenetre.Attendre(() => f.Source.StartsWith($"http://{Boxes.DuParc}/studio/session?jeton="), "Configurer ouvre la box");
            // A message saying the session has expired makes the window renew it with the current
            // badge token.
            f.Saisir("{\"norvenix\":\"session\",\"corps\":\"expiree\"}");
            Fenetre.Attendre(() => f.Statut.Contains($"norvenixRenouvelerSession(\"{new Habilitation(Dossiers.App).Jeton}\")"), "session locale renouvelée par le badge");
            // An unknown serial produces a dialog containing introuvable.
            f.Saisir("dallezo://ouvrir?serie=NVX-0000-00");
            Assert.Contains("introuvable", f.Repondre("OK"));
        }
        // This badge expired two hours ago, which makes opening a box impossible without signing
        // in again.
        new Habilitation(Dossiers.App).Enregistrer(new Badge("perime", DateTimeOffset.UtcNow.AddHours(-2).ToUnixTimeSeconds(), "Maison Orlane"));
        using (var f = Fenetre.Ouvrir())
        {
            Fenetre.Attendre(() => f.Page.Contains(Boxes.DuParc), "la box sur la page hors ligne");
            var page = f.Source;
            f.Saisir("dallezo://ouvrir?serie=NVX-2041-B3");
            Assert.Contains("Connectez-vous une fois", f.Repondre("OK"));
            // The refused open leaves the page exactly as it was.
            Assert.Equal(page, f.Source);
        }
    }

    /// <summary>Un PC neuf, la session de l'exploitant, la fenêtre rouverte sur l'Atelier.</summary>
    private static Fenetre AtelierDeLExploitant()
    {
        Banc.Vider();
        using (var f0 = Fenetre.Ouvrir()) { Nuage.Connecter(f0, "claire"); }
        var f = Fenetre.Ouvrir();
        // The Atelier menu appears only for this account, while the account marc has it hidden.
        Fenetre.Attendre(() => f.MenuVisible("Atelier"), "Atelier pour l'exploitant");
        f.Menu("Atelier");
        // The caller owns the returned window and must dispose it.
        return f;
    }

    [Fact]
    public async Task LAtelierFabriqueLaBoxNeuveEtGardeSaFiche()
    {
        using var boxes = new Boxes();
        using var nuage = new Nuage();
        using var f = AtelierDeLExploitant();
        // Both texts must appear, which shows that the local network scan and the cloud registry
        // have both been read.
        Fenetre.Attendre(() => f.Page.Contains("à fabriquer") && f.Page.Contains("fabriqué, en stock"), "réseau et registre");
        f.Saisir($"{{\"geste\":\"fabriquer\",\"cle\":\"{Boxes.Neuve}\"}}");
        Fenetre.Attendre(() => f.Source.Contains("/admin/etiquette/") && f.Page.Contains("code "), "fiche d'étiquette");
        using (var http = new HttpClient())
        {
            // The box itself now reports that it is registered.
            Assert.Contains("\"enregistree\":true", await http.GetStringAsync($"http://{Boxes.Neuve}/api/decouverte"));
        }
        var fiche = f.Source;
        f.Saisir("/studio");
        // Leaving an unprinted label sheet warns that it is not kept anywhere, and the chosen
        // reply stays on the sheet.
        Assert.Contains("n'est gardé nulle part", f.Repondre("Rester sur la fiche"));
        f.Menu("Quitter");
        f.Repondre("Rester sur la fiche");
        // Quitter asks the same question, and staying leaves the window open on the same sheet.
        Assert.True(f.Ouverte);
        Assert.Equal(fiche, f.Source);
        f.Saisir("{\"norvenix\":\"imprime\"}");
        // Once printing is confirmed, navigation away is no longer held back.
        Assert.Contains("sortie", f.Repondre("Oui, elle est imprimée"));
        f.Saisir("/studio");
        Fenetre.Attendre(() => f.Source.EndsWith("/studio"), "la fiche imprimée se quitte");
    }

    [Fact]
    public void LAtelierRefaitLEtiquetteOuvreLaConsoleEtRelitLeRegistre()
    {
        using var boxes = new Boxes();
        using var nuage = new Nuage();
        using var f = AtelierDeLExploitant();
        Fenetre.Attendre(() => f.Page.Contains("data-geste=\"refaire\""), "Refaire l'étiquette");
        // Counts the traced GET requests to /admin/api/parc, to prove that actualiser triggers a
        // new read of the registry.
        int LecturesDuRegistre() => Trace().Split('\n').Count(l => l.Contains("req → GET") && l.Contains("/admin/api/parc"));
        var lectures = LecturesDuRegistre();
        var avant = f.Source;
        f.Saisir("{\"geste\":\"actualiser\"}");
        Fenetre.Attendre(() => LecturesDuRegistre() > lectures, "registre relu");
        // The page must actually change and still offer Refaire before the test continues.
        Fenetre.Attendre(() => f.Source != avant && f.Page.Contains("data-geste=\"refaire\""), "box retrouvée");
        f.Saisir($"{{\"geste\":\"refaire\",\"cle\":\"{Boxes.DuParc}\"}}");
        Assert.Contains("Refaire l'étiquette de Atelier", f.Repondre("Ouvrir la fiche console"));
        // The result is the admin page of the fleet box, with the status pointing at
        // /nouveau-code.
        Fenetre.Attendre(() => f.Source.EndsWith("/admin/box/" + IdDuParc) && f.Statut.Contains("/nouveau-code"), "nouveau code mis en avant");
        f.Menu("Atelier");
        Fenetre.Attendre(() => f.Page.Contains("data-geste=\"console\""), "Atelier");
        f.Saisir("{\"geste\":\"console\"}");
        Fenetre.Attendre(() => f.Source.EndsWith("/admin") && f.Page.Contains("Console d'exploitation"), "console");
    }

    [Fact]
    public void LAtelierEstCachePourUnCompteSansRoleExploitant()
    {
        Banc.Vider();
        using var nuage = new Nuage();
        using (var f0 = Fenetre.Ouvrir()) { Nuage.Connecter(f0, "marc"); }
        using var f = Fenetre.Ouvrir();
        Fenetre.Attendre(() => f.Page.Contains("Mes Écrins — "), "Mes Écrins");
        Assert.False(f.MenuVisible("Atelier"));
    }
}

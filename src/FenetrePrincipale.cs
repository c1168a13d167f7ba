using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DalleZo;

/// La fenetre du Studio Norvenix pour Windows : la console du cloud dans le moteur
/// WebView2, avec la connexion du compte comme sur le web. Quand le cloud ne
/// repond pas, l'application prend la main avec l'habilitation gardee et les
/// Ecrins du parc qu'elle connait, et rouvre Mes Ecrins des que le cloud repond.
public sealed class FenetrePrincipale : Form
{
    private readonly Journal journal;
    private readonly Habilitation habilitation;
    private readonly MemoireParc memoireParc;
    private readonly Chercheur chercheur;
    private readonly ClientCloud cloud;
    private readonly WebView2 web;
    private readonly ToolStripMenuItem itemAtelier;

    private readonly Panel bandeau;
    private readonly Label bandeauTexte;
    private readonly Button bandeauBouton;
    private readonly System.Windows.Forms.Timer bandeauMinuteur;
    private readonly System.Windows.Forms.Timer regenerer;
    private readonly System.Windows.Forms.Timer minuteurReessai;
    private readonly Reessai reessai;
    private bool tentativeEnCours;
    private Action? bandeauAction;

    /// Le compte a la console (Studio) et/ou le role exploitant (Atelier).
    private bool roleRoute, studio, exploitant;
    /// Le dernier parc recu du cloud, et quand (pour la page hors ligne).
    private IReadOnlyList<NorvenixParc> parc = [];
    private string parcOrganisation = "";
    private DateTimeOffset? parcLe;
    /// La page affichee en ce moment.
    private Uri? urlAffichee;
    private string? pageLocale;
    /// L'adresse de la page locale que l'app elle-meme vient de lancer.
    private Uri? navigationLocaleAutorisee;
    private int compteurPages;
    /// Une fiche d'étiquette affichée — son code n'est pas gardé ailleurs : on
    /// ne la quitte pas sans l'avoir imprimée ou enregistrée.
    private bool ficheAGarder;
    /// Une fiche demandée par l'app elle-meme (apres une fabrication de l'Atelier) :
    /// si son chargement échoue, l'app propose de la redemander.
    private Uri? ficheDemandee;
    /// Un livret d'Norvenix est en chemin (la demande porte le code).
    private bool livretEnVol;
    /// Une confirmation est deja ouverte : pas deux d'un coup.
    private bool confirmationEnCours;
    private bool fabricationEnCours;
    /// La fiche console ouverte pour refaire l'etiquette : son bouton est mis en avant.
    private bool mettreEnAvantNouveauCode;
    /// Le registre de l'atelier (fiche de l'Norvenix par serie), avant la page.
    private Dictionary<string, FicheRegistre>? registreAtelier;
    private string messageAtelier = "";
    /// Le motif affiche par la page hors ligne.
    private string motifHorsLigne = "";

    /// Le jeton du Studio, renouvele a la volee.
    private DateTime derniereDemandeSession = DateTime.MinValue;
    private DateTime dernierBadge = DateTime.MinValue;
    private bool deconnexionEnCours, fermetureConfirmee;
    /// Voir MiseAJour : une seule verification a la fois.
    private bool miseAJourEnCours;

    private CoreWebView2 C => web.CoreWebView2;

    public FenetrePrincipale()
    {
        bandeauMinuteur = new System.Windows.Forms.Timer { Interval = 12_000 };
        regenerer = new System.Windows.Forms.Timer { Interval = 600 };
        minuteurReessai = new System.Windows.Forms.Timer { Interval = 1_000 };
        reessai = new Reessai();

        Directory.CreateDirectory(Dossiers.App);
        journal = new Journal(Dossiers.App);
        habilitation = new Habilitation(Dossiers.App);
        memoireParc = new MemoireParc(Dossiers.App);
        chercheur = new Chercheur(journal.Ecrire);
        cloud = new ClientCloud(CookiesPour);

        Text = "Écrin Studio";
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); }
        catch (Exception) { /* pas d'icône : pas bloquant */ }
        MinimumSize = new Size(1050, 640);
        Size = new Size(1440, 920);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(244, 241, 236);
        KeyPreview = true;

        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(244, 241, 236) };
        bandeauTexte = new Label { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 0, 0) };
        bandeauBouton = new Button { Dock = DockStyle.Right, Width = 170, FlatStyle = FlatStyle.Flat, Visible = false };
        var bandeauFermer = new Button { Dock = DockStyle.Right, Width = 36, Text = "×", FlatStyle = FlatStyle.Flat };
        bandeau = new Panel { Dock = DockStyle.Top, Height = 40, Visible = false, BackColor = Color.FromArgb(236, 231, 222), Padding = new Padding(0, 4, 6, 4) };
        bandeau.Controls.Add(bandeauTexte);
        bandeau.Controls.Add(bandeauBouton);
        bandeau.Controls.Add(bandeauFermer);
        // The action is read before CacherBandeau clears it.
        bandeauBouton.Click += (_, _) => { var a = bandeauAction; CacherBandeau(); a?.Invoke(); };
        bandeauFermer.Click += (_, _) => CacherBandeau();
        bandeauMinuteur.Tick += (_, _) => CacherBandeau();
        regenerer.Tick += (_, _) => { regenerer.Stop(); RegenererPageLocale(); };

        var menu = new MenuStrip();
        var fichier = new ToolStripMenuItem("&Fichier");
        fichier.DropDownItems.Add(Item("&Imprimer…", Keys.Control | Keys.P, Imprimer));
        fichier.DropDownItems.Add(new ToolStripSeparator());
        fichier.DropDownItems.Add(Item("Se &déconnecter", Keys.None, () => _ = Deconnexion()));
        fichier.DropDownItems.Add(new ToolStripSeparator());
        fichier.DropDownItems.Add(Item("&Quitter", Keys.None, Close));
        var navigation = new ToolStripMenuItem("&Navigation");
        navigation.DropDownItems.Add(Item("&Mes Écrins", Keys.Control | Keys.D1, MontrerMesEcrins));
        itemAtelier = Item("&Atelier", Keys.Control | Keys.D2, MontrerAtelier);
        itemAtelier.Visible = false; // seulement pour le role exploitant
        navigation.DropDownItems.Add(itemAtelier);
        navigation.DropDownItems.Add(new ToolStripSeparator());
        navigation.DropDownItems.Add(Item("A&ctualiser", Keys.F5, Actualiser));
        navigation.DropDownItems.Add(Item("&Retour", Keys.Alt | Keys.Left, Retour));
        var aide = new ToolStripMenuItem("&Aide");
        aide.DropDownItems.Add(Item("&Notices", Keys.None, () => Naviguer(new Uri(Regles.UrlStudio + "#notices"))));
        aide.DropDownItems.Add(Item("Rechercher une &mise à jour", Keys.None, () => _ = VerifierMiseAJour(true)));
        aide.DropDownItems.Add(Item("Ouvrir le &journal de l'application", Keys.None, OuvrirJournal));
        aide.DropDownItems.Add(new ToolStripSeparator());
        aide.DropDownItems.Add(Item("À &propos d'Écrin Studio", Keys.None, APropos));
        menu.Items.AddRange([fichier, navigation, aide]);
        MainMenuStrip = menu;

        Controls.Add(web);
        Controls.Add(bandeau);
        Controls.Add(menu);

        RestaurerPlacement(); // le dernier placement de la fenetre

        journal.Ecrire($"lancement — Écrin Studio {VersionApp.Numero} pour Windows, {Environment.OSVersion.VersionString}");
    }

    private static ToolStripMenuItem Item(string titre, Keys raccourci, Action action)
    {
        var item = new ToolStripMenuItem(titre) { ShortcutKeys = raccourci };
        item.Click += (_, _) => action();
        return item;
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        try
        {
            var options = new CoreWebView2EnvironmentOptions { Language = "fr-FR" };
            // A null browser folder uses the installed WebView2 runtime. Dossiers.Moteur holds the
            // profile, so cookies and saved passwords persist between launches.
            var env = await CoreWebView2Environment.CreateAsync(null, Dossiers.Moteur, options);
            await web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            journal.Ecrire("moteur WebView2 absent");
            Message("Le moteur WebView2 manque",
                "Écrin Studio s'affiche avec le moteur WebView2 de Microsoft (celui d'Edge), absent de ce PC.\nRéinstallez Écrin Studio avec Internet : son programme d'installation le pose.");
            Close();
            return;
        }
        catch (Exception ex)
        {
            journal.Ecrire($"moteur WebView2 : {ex.GetType().Name}");
            Message("Écrin Studio ne peut pas démarrer", $"Le moteur d'affichage n'a pas pu s'ouvrir ({ex.GetType().Name}).");
            Close();
            return;
        }

        // Handlers and the page script are in place before the first navigation. The saved fleet
        // is read before the first page, so the offline page has Écrins to list even without the
        // cloud.
        await Brancher();
        PreparerPagesLocales();
        LireParcDuCache();
        chercheur.Change += () => SurLeFil(SurChangementReseau);
        chercheur.Demarrer();
        minuteurReessai.Tick += (_, _) => _ = BattementReessai();
        minuteurReessai.Start();
        NetworkChange.NetworkAvailabilityChanged += SurReseauChange;
        NetworkChange.NetworkAddressChanged += SurReseauChange;
        await OuvrirLaBonnePorte();
        // Une mise à jour éventuelle, quelques secondes plus tard.
        _ = Task.Delay(4_000).ContinueWith(_ => SurLeFil(() => _ = VerifierMiseAJour(false)), TaskScheduler.Default);
    }

    /// Les reglages du moteur, le script des pages et les evenements.
    private async Task Brancher()
    {
        var c = C;
        c.Settings.IsPasswordAutosaveEnabled = true;
        c.Settings.IsGeneralAutofillEnabled = true;
        c.Settings.AreHostObjectsAllowed = false;
        c.Settings.IsWebMessageEnabled = true;
        c.Settings.IsStatusBarEnabled = false;
        // Les outils du developpeur : seulement avec la variable DALLEZO_OUTILS=1.
        c.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("DALLEZO_OUTILS") == "1";
        // L'agent du navigateur reste celui d'Edge, suffixe de l'application compris.
        c.Settings.UserAgent += $" DalleZo/{VersionApp.Numero} (Windows)";
        await c.AddScriptToExecuteOnDocumentCreatedAsync(
            "(function () {\n" +
            "  if (window !== window.top || !window.chrome || !window.chrome.webview) { return; }\n" +
            "  var envoyer = function (m) { try { window.chrome.webview.postMessage(m); } catch (e) {} };\n" +
            "  var pont = function (nom) { return { postMessage: function (corps) { envoyer({ norvenix: nom, corps: corps === undefined ? null : corps }); } }; };\n" +
            // La porte de session de la console, sous le nom attendu par ses scripts.
            "  if (!window.webkit) {\n" +
            "    try {\n" +
            "      Object.defineProperty(window, 'webkit', { value: { messageHandlers: { norvenixSession: pont('session') } }, configurable: false, writable: false });\n" +
            "    } catch (e) {}\n" +
            "  }\n" +
            "  window.addEventListener('afterprint', function () { envoyer({ norvenix: 'imprime' }); });\n" +
            // L'envoi du livret passe par l'app (voir EnvoyerLivret).
            "  document.addEventListener('submit', function (ev) {\n" +
            "    var f = ev.target;\n" +
            "    if (!f || !f.getAttribute || (f.getAttribute('method') || '').toLowerCase() !== 'post') { return; }\n" +
            "    var action;\n" +
            "    try { action = new URL(f.getAttribute('action') || '', location.href); } catch (e) { return; }\n" +
            "    if (!/^\\/admin\\/box\\/[0-9a-fA-F-]{36}\\/livret$/.test(action.pathname)) { return; }\n" +
            "    ev.preventDefault();\n" +
            "    var champs = {};\n" +
            "    new FormData(f).forEach(function (v, k) { if (typeof v === 'string') { champs[k] = v; } });\n" +
            "    envoyer({ norvenix: 'livret', action: action.href, champs: champs });\n" +
            "  }, true);\n" +
            "})();");

        c.NavigationStarting += SurNavigation;
        c.ContentLoading += SurContenu;
        c.SourceChanged += (_, e) =>
        {
            // Same-document changes (history, fragment) update the shown address here. A new
            // document sets it in SurContenu.
            if (!e.IsNewDocument && Uri.TryCreate(c.Source, UriKind.Absolute, out var u)) { urlAffichee = u; }
        };
        c.NavigationCompleted += SurNavigationFinie;
        c.NewWindowRequested += SurNouvelleFenetre;
        c.ServerCertificateErrorDetected += SurCertificat;
        c.PermissionRequested += SurPermission;
        c.DownloadStarting += SurTelechargement;
        c.WebMessageReceived += SurMessage;
        c.LaunchingExternalUriScheme += SurSchemaExterieur;
        c.DocumentTitleChanged += (_, _) =>
        {
            // Titles that are empty or start with "http" leave the plain window title.
            Text = string.IsNullOrWhiteSpace(c.DocumentTitle) || c.DocumentTitle.StartsWith("http", StringComparison.Ordinal)
                ? "Écrin Studio" : $"Écrin Studio — {c.DocumentTitle}";
        };
    }

    // ---- Le role du compte : la console ou l'Atelier ----

    /// Regarde le cloud ; s'il repond, ouvre Mes Ecrins selon le role du
    /// compte. Sans reponse : la page hors ligne.
    private async Task OuvrirLaBonnePorte()
    {
        var r = await cloud.Get(new Uri(Regles.UrlMoi), TimeSpan.FromSeconds(8));
        // Any answer below 500, even 401 or 403, proves the cloud is reachable and resets the
        // retry. Status 0 means no answer at all.
        if (r.Statut is not 0 and < 500) { reessai.Reussi(); }
        if (r.Statut == 200 && Lectures.LireMoi(r.Texte) is { } moi)
        {
            AppliquerRole(moi);
            if (moi.Studio || moi.Exploitant)
            {
                MontrerMesEcrins();
                if (moi.Studio) { _ = RecupererBadge(true); }
            }
            else
            {
                Message("Accès", "Ce compte n'a ni la console concepteur ni un Studio installateur habilité.");
                Naviguer(new Uri(Regles.UrlStudio));
            }
            return;
        }
        if (r.Statut == 0 || r.Statut >= 500)
        {
            journal.Ecrire($"cloud injoignable au lancement ({r.Statut})");
            MontrerHorsLigne(r.Statut == 0
                ? "Le cloud Écrin ne répond pas : pas d'Internet sur ce PC ?"
                : $"Le cloud Écrin ne répond pas pour l'instant (erreur {r.Statut}).");
            return;
        }
        // Any other answer (for example 401) leaves the role unknown. roleRoute stays false, so
        // VerifierRole runs once a cloud page finishes loading after sign-in.
        roleRoute = false;
        Naviguer(new Uri(Regles.UrlStudio));
    }

    private void AppliquerRole(Moi moi)
    {
        // When the saved fleet belongs to another account, it and the local clearance are wiped.
        // An empty account or email on either side skips this check.
        if (memoireParc.Relire() is (var parcGarde, _) &&
            parcGarde.Compte.Length > 0 && moi.Email.Length > 0 &&
            !string.Equals(parcGarde.Compte, moi.Email, StringComparison.OrdinalIgnoreCase))
        {
            journal.Ecrire("autre compte : parc gardé et habilitation effacés");
            memoireParc.Effacer();
            habilitation.Effacer();
            parc = [];
            parcOrganisation = "";
            parcLe = null;
        }
        // Only a Studio account keeps a local clearance.
        if (!moi.Studio) { habilitation.Effacer(); }
        roleRoute = true;
        studio = moi.Studio;
        exploitant = moi.Exploitant;
        itemAtelier.Visible = exploitant;
        journal.Ecrire($"compte : studio={(studio ? "oui" : "non")}, exploitant={(exploitant ? "oui" : "non")}");
    }

    private async Task VerifierRole()
    {
        var r = await cloud.Get(new Uri(Regles.UrlMoi), TimeSpan.FromSeconds(8));
        if (r.Statut != 200 || Lectures.LireMoi(r.Texte) is not { } moi) { return; }
        AppliquerRole(moi);
        if (moi.Studio) { _ = RecupererBadge(true); }
        _ = ChargerParc();
    }

    // ---- Le badge : l'habilitation locale ----

    /// Le badge de l'habilitation locale, demande au cloud et garde sur le
    /// disque : relance a l'ouverture du Studio, sinon au plus toutes les 5 min.
    private async Task RecupererBadge(bool force)
    {
        // The timestamp is set before the request, so a failed request still counts against the
        // 5-minute limit.
        if (!force && DateTime.UtcNow - dernierBadge < TimeSpan.FromMinutes(5)) { return; }
        dernierBadge = DateTime.UtcNow;
        var r = await cloud.Get(new Uri(Regles.UrlJetonLocal), TimeSpan.FromSeconds(8));
        if (r.Statut != 200 || Lectures.LireBadge(r.Texte) is not { } badge) { return; }
        habilitation.Enregistrer(badge);
        journal.Ecrire($"habilitation locale renouvelée jusqu'au {PagesLocales.DateLisible(DateTimeOffset.FromUnixTimeSeconds(badge.Expire))}");
    }

    /// Le parc associe au compte. Il est memorise sur disque pour que la page
    /// hors ligne soit utile meme apres un redemarrage.
    private async Task ChargerParc()
    {
        var r = await cloud.Get(new Uri(Regles.UrlParc), TimeSpan.FromSeconds(10));
        if (r.Statut != 200 || Lectures.LireParc(r.Texte) is not { } lecture) { return; }
        parc = lecture.Ecrins;
        // An empty organisation in a fresh answer keeps the one already known.
        if (lecture.Organisation.Length > 0) { parcOrganisation = lecture.Organisation; }
        parcLe = DateTimeOffset.Now;
        memoireParc.Enregistrer(r.Texte, parcLe.Value);
    }

    private void LireParcDuCache()
    {
        if (memoireParc.Relire() is not (var lecture, var quand)) { return; }
        parc = lecture.Ecrins;
        parcOrganisation = lecture.Organisation;
        parcLe = quand;
    }

    private void MontrerMesEcrins()
    {
        if (!chercheur.Actif) { chercheur.Demarrer(); }
        Naviguer(new Uri(Regles.UrlStudio));
        _ = ChargerParc();
    }

    private void MontrerHorsLigne(string motif)
    {
        motifHorsLigne = motif;
        // Le Chercheur reprend s'il s'etait arrete : la page veut les Ecrins
        // du reseau tels qu'ils sont maintenant.
        if (!chercheur.Actif) { chercheur.Demarrer(); }
        // Armer returns true only when it newly arms the retry, so repeated offline pages log
        // once.
        if (reessai.Armer(DateTimeOffset.Now)) { journal.Ecrire("réessai automatique armé"); }
        OuvrirPageLocale(PagesLocales.PageHorsLigne);
    }

    private void SurCertificat(object? s, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
    {
        var dest = Uri.TryCreate(e.RequestUri, UriKind.Absolute, out var u) ? u : null;
        if (dest is not null && Regles.EstHoteDuTunnel(dest.Host))
        {
            // L'Norvenix joint par le tunnel : son certificat est accepte.
            journal.Ecrire($"certificat du tunnel accepté : {dest.Host} ({e.ErrorStatus})");
            e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
            return;
        }
        journal.Ecrire($"certificat refusé : {dest?.Host ?? "?"} ({e.ErrorStatus})");
        e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
    }

    private void SurReseauChange(object? s, EventArgs e)
        => SurLeFil(() => reessai.ReseauChange(DateTimeOffset.Now));

    private async Task BattementReessai()
    {
        // A tick does nothing unless the retry is armed, the offline page is shown, the engine is
        // ready and no attempt is already running.
        if (!reessai.Arme || pageLocale != PagesLocales.PageHorsLigne || C is null || tentativeEnCours) { return; }
        var maintenant = DateTimeOffset.Now;
        if (!reessai.Tic(maintenant))
        {
            var reste = reessai.SecondesRestantes(maintenant).ToString(CultureInfo.InvariantCulture);
            // reste is an integer formatted with the invariant culture, so it goes into the script
            // string unquoted and unescaped.
            _ = C.ExecuteScriptAsync("var e=document.getElementById('prochaine');if(e)e.textContent='" + reste + "'");
            return;
        }
        tentativeEnCours = true;
        try
        {
            var r = await cloud.Get(new Uri(Regles.UrlMoi), TimeSpan.FromSeconds(8));
            if (r.Statut == 0 || r.Statut >= 500)
            {
                if (reessai.DoitJournaliserLEchec(DateTimeOffset.Now)) { journal.Ecrire("réessai automatique : toujours hors ligne"); }
                return;
            }
            // The user may have left the offline page while the request was out. The cloud is then
            // not reopened over their page.
            if (pageLocale != PagesLocales.PageHorsLigne) { return; } // l'utilisateur a navigué entre-temps
            reessai.Reussi();
            journal.Ecrire("réseau revenu, Mes Écrins rouvert");
            await OuvrirLaBonnePorte();
        }
        finally { tentativeEnCours = false; }
    }

    private void MontrerAtelier()
    {
        if (!exploitant) { Message("Atelier", "L'Atelier est réservé au compte concepteur (exploitant MAISON ORLANE)."); return; }
        if (!chercheur.Actif) { chercheur.Demarrer(); }
        _ = ChargerRegistreAtelier();
        OuvrirPageLocale(PagesLocales.PageAtelier);
    }

    private void Naviguer(Uri u)
    {
        // Before the engine is ready, navigation is ignored.
        if (C is null || !SortieDeFicheConfirmee(u)) { return; }
        C.Navigate(u.AbsoluteUri);
    }

    // ---- Les pages d'urgence : generees sur l'ordinateur, pages.dallezo.example ----

    private void PreparerPagesLocales()
    {
        try
        {
            Directory.CreateDirectory(Dossiers.Pages);
            using var entree = GetType().Assembly.GetManifestResourceStream("montserrat.woff2");
            using var sortie = File.Create(Path.Combine(Dossiers.Pages, "montserrat.woff2"));
            // Without the embedded font resource, the file is created empty and the pages still
            // open.
            entree?.CopyTo(sortie);
            // Deny keeps pages from other origins from loading files of the local host.
            C.SetVirtualHostNameToFolderMapping(
                PagesLocales.Hote, Dossiers.Pages, CoreWebView2HostResourceAccessKind.Deny);
        }
        catch (IOException ex) { journal.Ecrire($"pages locales : {ex.GetType().Name}"); }
        catch (UnauthorizedAccessException ex) { journal.Ecrire($"pages locales : {ex.GetType().Name}"); }
    }

    private void OuvrirPageLocale(string page)
    {
        if (C is null) { return; }
        // Une fiche d'étiquette non gardée retient la page.
        if (!SortieDeFicheConfirmee(PagesLocales.Adresse(page))) { return; }
        // The HTML is written to disk before the navigation starts, so the engine reads the
        // current state of the page.
        EcrirePageLocale(page);
        // The ?v= counter gives every launch a fresh address, so the one-shot permission checked
        // in SurNavigation matches only this navigation.
        navigationLocaleAutorisee = new Uri(PagesLocales.Adresse(page) + "?v=" + (++compteurPages));
        C.Navigate(navigationLocaleAutorisee.AbsoluteUri);
    }

    private void EcrirePageLocale(string page)
    {
        string html = page == PagesLocales.PageAtelier
            ? PagesLocales.Atelier(new VueAtelier(
                [.. chercheur.Boxes.Select(b => new LigneAtelier(
                    b,
                    Regles.EtatAtelier(b.Enregistree, registreAtelier is not null && registreAtelier.TryGetValue(Regles.SerieNormalisee(b.Serie), out var f)
                        ? f.Statut
                        : null)))],
                registreAtelier is not null,
                fabricationEnCours,
                messageAtelier), VersionApp.Numero)
            : PagesLocales.HorsLigne(new VueHorsLigne(
                parc,
                parcLe,
                habilitation.Badge?.Organisation is { Length: > 0 } o ? o : parcOrganisation,
                chercheur.Boxes,
                habilitation.Valide,
                habilitation.Expire,
                motifHorsLigne), VersionApp.Numero);
        try { File.WriteAllText(Path.Combine(Dossiers.Pages, page), html); }
        catch (IOException ex) { journal.Ecrire($"page locale : {ex.GetType().Name}"); }
        catch (UnauthorizedAccessException ex) { journal.Ecrire($"page locale : {ex.GetType().Name}"); }
    }

    /// La page locale affichee se regenere.
    private void RegenererPageLocale() { if (pageLocale is not null && C is not null) { OuvrirPageLocale(pageLocale); } }

    /// Le reseau change : la page locale se regenere un instant plus tard, pour
    /// que deux salves voisines ne la reecrivent pas deux fois.
    private void SurChangementReseau()
    {
        VerserLeReseau();
        // Stop then Start restarts the 600 ms timer. Changes arriving within 600 ms of each other
        // give a single rewrite.
        if (pageLocale is not null) { regenerer.Stop(); regenerer.Start(); }
    }

    /// Le reseau dans la page chargee, si c'est bien Mes Ecrins.
    private void VerserLeReseau()
    {
        if (C is null || !Regles.EstMesEcrins(urlAffichee)) { return; }
        _ = C.ExecuteScriptAsync(Regles.AppelReseau(chercheur.Boxes));
    }

    /// Le tri des navigations : ce qui reste dans l'app, ce qui part ailleurs.
    private void SurNavigation(object? s, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)) { return; }
        journal.Ecrire($"page → {Regles.AdresseSansSecret(u)}");
        // Local files and javascript: addresses are never opened in the engine.
        if (u.IsFile || u.Scheme == "javascript") { e.Cancel = true; return; } // jamais les fichiers du poste
        if (u.Host.StartsWith("auth.", StringComparison.OrdinalIgnoreCase) && Regles.EstHoteDuCloud(u.Host))
        {
            // Autre compte ou nouvelle connexion : le role sera relu au retour
            roleRoute = false;
        }
        // Les liens propres a l'application : l'app les traite elle-meme.
        if (Regles.LienDeLApp(u) is { } leLien)
        {
            e.Cancel = true;
            SurLeFil(() => LienDeLApp(u, leLien));
            return;
        }
        // La déconnexion du portail : l'app se déconnecte elle-même.
        if (!deconnexionEnCours && Regles.EstDeconnexionDuPortail(u))
        {
            e.Cancel = true;
            SurLeFil(() => _ = Deconnexion());
            return;
        }
        if (u.Host.Equals(PagesLocales.Hote, StringComparison.OrdinalIgnoreCase))
        {
            // Seules les pages lancées par le Studio lui-même passent, et le
            // rechargement de la page locale affichée.
            bool reload = e.NavigationKind == CoreWebView2NavigationKind.Reload
                && PagesLocales.PageDe(u) == pageLocale;
            // A local-host address passes only if it equals the one address OuvrirPageLocale just
            // launched, or if it reloads the page already shown. The permission is used up at
            // once, so a second navigation to the same address is cancelled.
            if (u != navigationLocaleAutorisee && !reload)
            {
                e.Cancel = true;
                return;
            }
            navigationLocaleAutorisee = null;
            return;
        }
        // La fiche d'étiquette en cours : on ne la quitte pas sans confirmation,
        // sinon le code d'imprimante part avec elle.
        if (ficheAGarder && Regles.QuitteLaFiche(urlAffichee, u,
                "GET", e.NavigationKind == CoreWebView2NavigationKind.Reload, true))
        {
            e.Cancel = true;
            bool recharger = e.NavigationKind == CoreWebView2NavigationKind.Reload;
            SurLeFil(() =>
            {
                if (!SortieDeFicheConfirmee(u)) { return; }
                if (recharger) { C?.Reload(); }
                else { C?.Navigate(u.AbsoluteUri); }
            });
            return;
        }
        // Un Écrin du parc vu sur le réseau : on lance l'ouverture locale au lieu d'aller au cloud.
        if (Regles.IdDeConfigurer(u) is { } id &&
            (Regles.SerieDeConfigurer(u) ?? parc.FirstOrDefault(p => p.Id == id)?.Serie) is { } serie &&
            chercheur.BoxLocale(serie) is { } box && habilitation.Valide)
        {
            e.Cancel = true;
            SurLeFil(() => OuvrirBoxLocale(box));
            return;
        }
        // Un installeur, ou un hote hors du cloud : le navigateur par defaut s'en charge.
        if (u.Scheme is "http" or "https" &&
            ((Path.GetExtension(u.AbsolutePath).ToLowerInvariant() is ".exe" or ".msi" or ".dmg" or ".pkg")
             || !Regles.HoteAutorise(u)))
        {
            e.Cancel = true;
            OuvrirDehors(u);
        }
    }

    private void SurContenu(object? s, CoreWebView2ContentLoadingEventArgs e)
    {
        Uri.TryCreate(C?.Source, UriKind.Absolute, out var u);
        urlAffichee = u;
        // A new document ends any earlier booklet request.
        livretEnVol = false; // nouvelle page : l'envoi du livret precedent est acheve
        pageLocale = PagesLocales.PageDe(u);
        // Une nouvelle fiche remplace l'ancienne, et c'est la fiche chargée
        // qui compte — pas celle que la requête d'origine voulait charger.
        ficheAGarder = !e.IsErrorPage && Regles.EstFicheEtiquette(u);
        if (ficheAGarder) { ficheDemandee = null; }
    }

    private void SurNavigationFinie(object? s, CoreWebView2NavigationCompletedEventArgs e)
    {
        Uri.TryCreate(C?.Source, UriKind.Absolute, out var u);
        // The error status is copied before marshalling, so the handler does not read the event
        // args after returning.
        if (!e.IsSuccess) { var statut = e.WebErrorStatus; SurLeFil(() => SurEchec(statut, u)); return; }
        if (u is null) { return; }
        // La fiche console ouverte pour refaire l'étiquette : le bouton du
        // nouveau code est mis en avant, page une fois chargée.
        if (mettreEnAvantNouveauCode)
        {
            mettreEnAvantNouveauCode = false;
            // The highlight runs only if the loaded page is under /admin/box/; the flag is spent
            // either way.
            if (Regles.Chemin(u).StartsWith("/admin/box/", StringComparison.Ordinal))
            {
                _ = MettreEnAvantNouveauCode();
            }
        }
        // Sur le cloud : role, badge et reseau a jour.
        if (Regles.EstHoteDuCloud(u.Host) && !Regles.EstHoteDuTunnel(u.Host))
        {
            if (!roleRoute) { _ = VerifierRole(); }
            if (Regles.Chemin(u).StartsWith("/studio", StringComparison.Ordinal)) { _ = RecupererBadge(false); } // habilitation a jour
            if (Regles.EstMesEcrins(u)) { VerserLeReseau(); }
        }
    }

    private void SurEchec(CoreWebView2WebErrorStatus statut, Uri? u)
    {
        // Annulation et page remplacee : rien a dire a la personne.
        if (statut is CoreWebView2WebErrorStatus.OperationCanceled or CoreWebView2WebErrorStatus.ConnectionAborted) { return; }
        journal.Ecrire($"échec de page : {statut} — {Regles.AdresseSansSecret(u)}");
        // Une fiche demandée par l'app (après la fabrication) : le code n'est que
        // dans cette demande.
        if (ficheDemandee is { } aRedemander)
        {
            if (Choisir("La fiche d'étiquette n'a pas pu s'afficher",
                    "Son code n'est que dans cette demande (le cloud n'en garde qu'une empreinte). "
                    + "Réessayez tant que l'app est ouverte ; sinon, « Refaire l'étiquette » dans l'Atelier "
                    + "en donnera une nouvelle — l'Écrin, lui, est bien fabriqué.\n"
                    + $"({statut})", "Réessayer", "Abandonner cette fiche", true))
            {
                C?.Navigate(aRedemander.AbsoluteUri);
            }
            else { ficheDemandee = null; }
            return;
        }
        // Mes Écrins ne répond pas : la page hors ligne prend la main.
        if (Regles.EstMesEcrins(u)) { MontrerHorsLigne("Le cloud Écrin ne répond pas : pas d'Internet sur ce PC ?"); return; }
        Bandeau($"Impossible d'ouvrir cette page ({statut}). Vérifiez le réseau, puis Actualiser (F5).");
    }

    private void SurNouvelleFenetre(object? s, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Every new-window request is taken over here, so the engine never opens a window of its
        // own.
        e.Handled = true; // pas de fenetres supplementaires dans l'application
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)) { return; }
        if (Regles.LienDeLApp(u) is { } leLien) { SurLeFil(() => LienDeLApp(u, leLien)); return; }
        if (u.Scheme is not ("http" or "https")) { return; }
        // Le cloud s'ouvre dans le studio ; un lien du dehors part vers le navigateur par défaut.
        if (Regles.HoteAutorise(u)) { SurLeFil(() => Naviguer(u)); }
        else { OuvrirDehors(u); }
    }

    /// Les liens propres a l'application, venus d'un schema exterieur, restent dans l'app.
    private void SurSchemaExterieur(object? s, CoreWebView2LaunchingExternalUriSchemeEventArgs e)
    {
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && Regles.LienDeLApp(u) is { } lien)
        {
            e.Cancel = true;
            SurLeFil(() => LienDeLApp(u, lien));
        }
    }

    private void SurPermission(object? s, CoreWebView2PermissionRequestedEventArgs e)
    {
        Uri.TryCreate(e.Uri, UriKind.Absolute, out var u);
        switch (e.PermissionKind)
        {
            // La caméra : le cloud en https, c'est tout.
            case CoreWebView2PermissionKind.Camera:
                // The camera is granted only to a cloud host over https.
                e.State = u is not null && u.Scheme == "https" && Regles.EstHoteDuCloud(u.Host) ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                break;
            case CoreWebView2PermissionKind.Microphone:
            case CoreWebView2PermissionKind.Geolocation:
                e.State = CoreWebView2PermissionState.Deny;
                break;
        }
    }

    private void LienDeLApp(Uri u, string quoi)
    {
        switch (quoi)
        {
            case "ouvrir":
                if (Regles.SerieAOuvrir(u) is { } serie && chercheur.BoxLocale(serie) is { } box) { OuvrirBoxLocale(box); }
                else Message("Écrin introuvable sur ce réseau", "L'application ne voit plus cet Écrin sur le réseau local. Vérifiez qu'il est branché, puis Actualiser (F5).");
                break;
            case "connexion":
                Naviguer(new Uri(Regles.UrlStudio));
                break;
            case "deconnecte":
                TerminerDeconnexion();
                break;
        }
    }

    /// L'ouverture locale d'un Norvenix avec le jeton de l'habilitation gardee.
    private void OuvrirBoxLocale(BoxTrouvee box)
    {
        if (habilitation.Jeton is not { } jeton)
        {
            Message("Pas d'habilitation locale valable", "Connectez-vous une fois avec votre compte Écrin (Internet requis), puis revenez.");
            return;
        }
        // AdresseSessionBox gives null for an address outside the local network, and the company
        // badge is then not handed over.
        if (Regles.AdresseSessionBox(box.Cle, jeton) is not { } url)
        {
            Message("Adresse refusée", $"« {box.Nom} » s'annonce à une adresse qui n'est pas celle d'un réseau local ({box.Hote}) : l'application ne lui confie pas le badge de l'entreprise.");
            return;
        }
        journal.Ecrire($"ouverture locale : {box.Serie} à {box.Cle}");
        Naviguer(url);
    }

    // ---- Les messages des pages de l'application ----

    private void SurMessage(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Seules les pages locales ou le cloud ouvert en ce moment parlent aux ponts.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source)) { return; }
        JsonElement r;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            if (doc.RootElement.ValueKind is not JsonValueKind.Object) { return; }
            // The element is cloned because the document is disposed at the end of this block,
            // while Texte and the lambdas passed to SurLeFil read it later on the window's thread.
            r = doc.RootElement.Clone(); // le contenu sort du document avant sa liberation
        }
        catch (JsonException) { return; }
        // A missing or non-string property reads as an empty string.
        string Texte(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        var page = PagesLocales.PageDe(source);
        if (page is not null)
        {
            // Gestures from a local page count only if it is the local page shown now.
            if (page == pageLocale) { SurLeFil(() => GesteDePage(page, Texte("geste"), Texte("serie"), Texte("cle"))); }
            return;
        }
        // Le cloud affiche en ce moment : session expiree, impression, envoi du livret.
        if (Regles.HoteAutorise(source) && urlAffichee is not null
            && Uri.Compare(source, urlAffichee, UriComponents.SchemeAndServer,
                UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
        {
            switch (Texte("norvenix"))
            {
                case "session" when Texte("corps") == "expiree":
                    SurLeFil(() => _ = RenouvelerSession(source));
                    break;
                case "imprime" when ficheAGarder && Regles.EstFicheEtiquette(source):
                    SurLeFil(ConfirmerImpression);
                    break;
                case "livret" when Regles.EstFicheEtiquette(source)
                    && Uri.TryCreate(Texte("action"), UriKind.Absolute, out var action)
                    && r.TryGetProperty("champs", out var champs) && champs.ValueKind == JsonValueKind.Object:
                    var liste = champs.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String)
                        .Take(8).Select(p => new KeyValuePair<string, string>(p.Name, p.Value.GetString() ?? ""))
                        .Where(kv => kv.Key.Length <= 64 && kv.Value.Length <= 4096).ToList();
                    SurLeFil(() => _ = EnvoyerLivret(action, liste));
                    break;
            }
        }
    }

    /// Les gestes des pages locales (hors ligne et Atelier).
    private void GesteDePage(string page, string geste, string serie, string cle)
    {
        switch ((page, geste))
        {
            case (PagesLocales.PageHorsLigne, "configurer"):
                if (chercheur.BoxLocale(serie) is { } locale) { OuvrirBoxLocale(locale); }
                else Message("Écrin introuvable sur ce réseau", "L'application ne voit plus cet Écrin sur le réseau local.");
                break;
            case (PagesLocales.PageHorsLigne, "reessayer"):
                reessai.TentativeManuelle(DateTimeOffset.Now);
                _ = OuvrirLaBonnePorte();
                break;
            case (_, "actualiser"):
                chercheur.Demarrer();
                if (page == PagesLocales.PageAtelier) { _ = ChargerRegistreAtelier(); }
                RegenererPageLocale();
                break;
            case (PagesLocales.PageAtelier, "fabriquer"):
                if (exploitant && chercheur.ParCle(cle) is { } aFabriquer) { _ = Fabriquer(aFabriquer); }
                break;
            case (PagesLocales.PageAtelier, "refaire"):
                if (exploitant && chercheur.ParCle(cle) is { } aRefaire) { RefaireEtiquette(aRefaire); }
                break;
            case (PagesLocales.PageAtelier, "console"):
                if (exploitant) { Naviguer(new Uri(Regles.BaseCloud + "/admin")); }
                break;
        }
    }

    /// Le jeton du Studio a expire : on en cherche un nouveau et on le rend
    /// a la page.
    private async Task RenouvelerSession(Uri origine)
    {
        // Au plus une demande toutes les 10 s.
        if (DateTime.UtcNow - derniereDemandeSession < TimeSpan.FromSeconds(10)) { return; }
        derniereDemandeSession = DateTime.UtcNow;
        string? nouveau = null;
        if (Regles.EstHoteDuTunnel(origine.Host)) // l'Norvenix joint par le tunnel : le cloud donne le jeton
        {
            // A tunnel series is matched against the fleet, so an empty fleet is fetched first.
            if (parc.Count == 0) { await ChargerParc(); }
            var serie = Regles.SerieDuTunnel(origine.Host);
            if (serie is not null && parc.FirstOrDefault(p => Regles.SerieNormalisee(p.Serie) == Regles.SerieNormalisee(serie)) is { } ecrin)
            {
                var r = await cloud.Get(new Uri($"{Regles.BaseCloud}/studio/site/{Uri.EscapeDataString(ecrin.Id)}/configurer"), TimeSpan.FromSeconds(10), null);
                // The new token is taken only from a redirect that points back to a tunnel host.
                if (r.Location is { } cible && Regles.EstHoteDuTunnel(cible.Host)) { nouveau = Regles.PremierParametre(cible, "jeton"); }
                if (nouveau is null && r.Statut is 401 or 403) { Message("Session Écrin expirée", "Reconnectez-vous avec votre compte Écrin (Mes Écrins), puis rouvrez cet Écrin."); }
            }
        }
        else if (habilitation.Jeton is { } jeton) // une box sur le reseau local : son badge local
        {
            nouveau = jeton;
        }
        else { Message("Habilitation expirée", "Reconnectez-vous une fois avec votre compte Écrin (Internet requis), puis rouvrez cet Écrin."); }
        // The answer, possibly null, is given only if the page shown still has the origin that
        // asked.
        if (C is not null && urlAffichee is { } u && Uri.Compare(u, origine, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
        {
            await C.ExecuteScriptAsync(Regles.AppelRenouvellement(nouveau));
        }
        journal.Ecrire($"session du Studio : {(nouveau is null ? "aucun jeton" : "jeton rendu à la page")}");
    }

    // ---- La fiche d'etiquette : le code dans l'impression, jamais rejoue ----

    /// Une fiche d'étiquette affichée : son code ne sera plus jamais affiché
    /// (le cloud n'en a gardé que l'empreinte). On ne la quitte — ni pour la
    /// suivante, ni pour partir — qu'après impression ou enregistrement.
    private bool SortieDeFicheConfirmee(Uri? vers)
    {
        if (!ficheAGarder || !Regles.EstFicheEtiquette(urlAffichee)) { return true; }
        // A null destination (logout, closing, update) always asks. A concrete destination asks
        // only when it actually leaves the label sheet.
        if (vers is not null && !Regles.QuitteLaFiche(urlAffichee, vers, "GET", false, true)) { return true; }
        // The dialog pumps messages, so navigation events can arrive while it is open. A second
        // request during that time is refused rather than stacking another dialog.
        if (confirmationEnCours) { return false; }
        confirmationEnCours = true;
        try
        {
            bool partir = !Choisir(
                "Le code de cette étiquette n'est gardé nulle part",
                "L'étiquette n'est pas imprimée et le livret n'est pas téléchargé. Ce code ne sera plus "
                + "jamais affiché : le cloud n'en garde qu'une empreinte. Imprimez l'étiquette "
                + "(Ctrl+P, ou « Microsoft Print to PDF ») ou téléchargez le livret avant de partir "
                + "— sinon il faudra une nouvelle étiquette (nouveau code), depuis la fiche console de l'Écrin.",
                "Rester sur la fiche", "Partir sans l'étiquette", true);
            if (partir) { ficheAGarder = false; }
            return partir;
        }
        finally { confirmationEnCours = false; }
    }

    /// Apres une impression, on demande si l'etiquette est bien sortie avant
    /// de lever la garde.
    private void ConfirmerImpression()
    {
        if (!ficheAGarder || confirmationEnCours) { return; }
        confirmationEnCours = true;
        try
        {
            if (Choisir("L'étiquette est-elle sortie ?",
                    "Si l'étiquette est imprimée (ou enregistrée en PDF), la fiche peut être quittée. "
                    + "Sinon, elle reste gardée.",
                    "Oui, elle est imprimée", "Non, pas encore", false))
            {
                ficheAGarder = false;
                journal.Ecrire("fiche d'étiquette imprimée");
            }
        }
        finally { confirmationEnCours = false; }
    }

    /// Le livret demandé par la fiche : la demande part par l'app, le PDF va
    /// dans Téléchargements. Sans réponse sûre, la fiche reste à l'écran.
    private async Task EnvoyerLivret(Uri action, List<KeyValuePair<string, string>> champs)
    {
        // One booklet request at a time. livretEnVol is also cleared when a new page starts
        // loading.
        if (!Regles.EstEnvoiDuLivret(action) || livretEnVol) { return; }
        livretEnVol = true;
        try
        {
            var r = await cloud.PostFormulaire(action, champs, TimeSpan.FromSeconds(30));
            // The body is taken as the booklet only with status 200, type application/pdf, at
            // least 5 bytes and a leading '%'. Anything else keeps the sheet guarded.
            if (r.Statut != 200 || r.Type != "application/pdf" || r.Octets.Length < 5
                || r.Octets[0] != '%')
            {
                Message("La fiche d'étiquette reste à l'écran",
                    "Le livret n'a pas pu être préparé ("
                    + (r.Statut != 0 ? $"réponse {r.Statut} du serveur" : "pas de réponse du serveur")
                    + " — session expirée ?). "
                    + "Imprimez l'étiquette maintenant (Ctrl+P, ou « Microsoft Print to PDF ») : "
                    + "c'est elle qui garde le code.");
                return;
            }
            var nom = ClientCloud.NomDeFichierSur(ClientCloud.NomDeDisposition(r.Disposition), "livret-norvenix.pdf");
            var dossier = Dossiers.Telechargements();
            Directory.CreateDirectory(dossier);
            var chemin = ClientCloud.CheminLibre(dossier, nom);
            await File.WriteAllBytesAsync(chemin, r.Octets);
            // The guard is lifted only once the PDF is on disk. A failed write leaves the sheet
            // held.
            ficheAGarder = false; // le livret garde le code
            journal.Ecrire($"livret enregistré : {Path.GetFileName(chemin)}");
            Bandeau("Livret enregistré dans Téléchargements : " + Path.GetFileName(chemin),
                "Ouvrir le dossier", () => MontrerFichier(chemin));
        }
        catch (IOException ex)
        {
            Message("Livret non enregistré",
                $"Le dossier Téléchargements n'a pas accepté le fichier ({ex.GetType().Name}). "
                + "Imprimez l'étiquette maintenant : c'est elle qui garde le code.");
        }
        catch (UnauthorizedAccessException ex)
        {
            Message("Livret non enregistré",
                $"Le dossier Téléchargements n'a pas accepté le fichier ({ex.GetType().Name}). "
                + "Imprimez l'étiquette maintenant : c'est elle qui garde le code.");
        }
        finally { livretEnVol = false; }
    }

    // ---- L'Atelier exploitant : fabriquer par le reseau local ----

    private async Task ChargerRegistreAtelier()
    {
        var r = await cloud.Get(new Uri(Regles.UrlRegistreAtelier), TimeSpan.FromSeconds(8));
        // A failed read leaves the registry null, and the page then shows Écrins without their
        // registry state.
        registreAtelier = r.Statut == 200 ? Lectures.LireParcAtelier(r.Texte) : null;
        // A rewrite is requested only if the Atelier is still shown, through the same 600 ms
        // timer.
        if (pageLocale == PagesLocales.PageAtelier) { regenerer.Stop(); regenerer.Start(); }
    }

    /// La fabrication : le cloud cree l'identite, l'app l'injecte dans l'Norvenix
    /// par le reseau local, puis ouvre la fiche d'etiquette de cet Norvenix.
    private async Task Fabriquer(BoxTrouvee box)
    {
        // A second fabrication while one is running only beeps.
        if (fabricationEnCours) { System.Media.SystemSounds.Beep.Play(); return; }
        var identifiant = Regles.IdentifiantAtelier(box);
        fabricationEnCours = true;
        messageAtelier = $"Fabrication de l'Écrin {identifiant} en cours…";
        RegenererPageLocale();
        try
        {
            var fab = await cloud.PostJson(new Uri(Regles.UrlFabriquer), new { identifiant }, TimeSpan.FromSeconds(15));
            if (fab.Statut != 200 || Lectures.LireFabrication(fab.Texte) is not { } f
                || Regles.AdresseFiche(f.SiteId, f.Code) is not { } adrFiche)
            {
                Message("Fabrication impossible", "Le cloud n'a pas pu créer l'identité. Êtes-vous bien connecté en concepteur ?");
                return;
            }
            // The identity is injected only into an address on the local network.
            if (Regles.AdresseLocale(box.Cle) is not { } dest)
            {
                Message("Injection impossible", $"L'Écrin {identifiant} s'annonce à une adresse qui n'est pas celle d'un réseau local.");
                return;
            }
            var injection = await cloud.PostJson(new Uri($"http://{dest}/api/atelier/enregistrer"),
                new { serie = f.Serie, jeton = f.Jeton, centre = "https://my.maison-orlane.example", installation = f.Nom },
                TimeSpan.FromSeconds(15));
            if (injection.Statut != 200)
            {
                Message("Injection impossible", $"L'Écrin {identifiant} ({box.Hote}) n'a pas accepté son identité (déjà enregistré, ou hors du réseau local ?).");
                return;
            }
            journal.Ecrire($"atelier : Écrin {f.Serie} fabriqué ({box.Hote})");
            // L'étiquette de cet Norvenix : sa fiche s'ouvre aussitot.
            ficheDemandee = adrFiche;
            messageAtelier = "";
            C?.Navigate(adrFiche.AbsoluteUri);
        }
        finally { fabricationEnCours = false; messageAtelier = ""; }
    }

    /// Ouvre la fiche console de l'Norvenix et met en avant le geste
    /// « Créer une nouvelle étiquette (nouveau code) ».
    private void RefaireEtiquette(BoxTrouvee box)
    {
        if (fabricationEnCours) { System.Media.SystemSounds.Beep.Play(); return; }
        // Without the loaded registry, or an entry for this normalised series, nothing happens.
        if (registreAtelier is null || !registreAtelier.TryGetValue(Regles.SerieNormalisee(box.Serie), out var fiche) || Regles.AdresseFicheConsole(fiche.Id) is not { } url) { return; }
        if (!Choisir($"Refaire l'étiquette de {box.Nom} ?",
            "La fiche console de cet Écrin va s'ouvrir sur « Nouvelle étiquette (nouveau code) ». "
            + "Appuyer dessus rend l'étiquette actuelle inutilisable : ne le faites que si elle est perdue "
            + "ou n'a jamais été imprimée. L'Écrin, lui, n'est pas touché.",
            "Ouvrir la fiche console", "Annuler", true)) { return; }
        mettreEnAvantNouveauCode = true;
        Naviguer(url);
    }

    private async Task MettreEnAvantNouveauCode()
    {
        if (C is null) { return; }
        var resultat = await C.ExecuteScriptAsync(
            "(function () {\n" +
            "  var b = document.querySelector('form[action$=\"/nouveau-code\"] button');\n" +
            "  if (!b) { return 'absent'; }\n" +
            "  b.scrollIntoView({block: 'center'});\n" +
            "  b.style.outline = '2px solid #D8AB6A';\n" +
            "  b.style.outlineOffset = '4px';\n" +
            "  return 'ok';\n" +
            "})();");
        // ExecuteScriptAsync returns the script's result as JSON, so the string 'absent' arrives
        // with its quotes.
        if (resultat == "\"absent\"")
        {
            Message("Pas de nouvelle étiquette pour cet Écrin", "La console ne la propose pas : l'Écrin a déjà été remis à son client (son code a servi), ou ce compte n'a pas le rôle concepteur.");
        }
    }

    // ---- Les téléchargements ----

    /// Les téléchargements du cloud vont dans Téléchargements ; ceux d'ailleurs
    /// partent vers le navigateur par défaut.
    private void SurTelechargement(object? s, CoreWebView2DownloadStartingEventArgs e)
    {
        var op = e.DownloadOperation;
        Uri.TryCreate(op.Uri, UriKind.Absolute, out var origine);
        bool adresseWeb = origine is not null && (origine.Scheme is "http" or "https");
        // A web download is judged by its own host. Any other kind (no http or https address) is
        // judged by the page shown.
        if (!(adresseWeb ? Regles.HoteAutorise(origine!) : urlAffichee is not null && Regles.HoteAutorise(urlAffichee)))
        {
            e.Cancel = true; // jamais un fichier qui viendrait d'ailleurs
            if (adresseWeb) { OuvrirDehors(origine!); }
            return;
        }
        // Un nom sûr et libre dans Téléchargements.
        try
        {
            var dir = Dossiers.Telechargements();
            Directory.CreateDirectory(dir);
            // The suggested file name is made safe with a fallback, and CheminLibre avoids
            // overwriting an existing file.
            var nom = ClientCloud.NomDeFichierSur(Path.GetFileName(e.ResultFilePath), "fichier-norvenix");
            e.ResultFilePath = ClientCloud.CheminLibre(dir, nom);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        // Handled hides the engine's download panel; the banner reports completion instead.
        e.Handled = true;
        journal.Ecrire($"téléchargement : {Path.GetFileName(e.ResultFilePath)}");
        op.StateChanged += (_, _) =>
        {
            if (op.State == CoreWebView2DownloadState.Completed)
            {
                Bandeau("Enregistré dans Téléchargements : " + Path.GetFileName(op.ResultFilePath),
                    "Ouvrir le dossier", () => MontrerFichier(op.ResultFilePath));
            }
            else if (op.State == CoreWebView2DownloadState.Interrupted && op.InterruptReason != CoreWebView2DownloadInterruptReason.UserCanceled)
            {
                // The reason is copied before marshalling; a cancel by the user raises no message.
                var raison = op.InterruptReason;
                SurLeFil(() => Message("Téléchargement impossible", $"Le fichier n'a pas pu être enregistré ({raison})."));
            }
        };
    }

    /// L'impression la plus propre en HTML : le dialogue de Windows, avec
    /// l'imprimante physique et « Microsoft Print to PDF ». Elle ne se lance
    /// que depuis une page du cloud ou d'une page locale de l'application.
    private void Imprimer()
    {
        // Printing is offered only on a cloud page or a local page; anything else beeps.
        if (C is null || urlAffichee is null || (!Regles.HoteAutorise(urlAffichee) && pageLocale is null))
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        _ = C.ExecuteScriptAsync("window.print()");
    }

    private void Actualiser()
    {
        chercheur.Demarrer(); // reprend la route si elle s'etait arretee
        if (pageLocale is not null)
        {
            if (pageLocale == PagesLocales.PageAtelier) { _ = ChargerRegistreAtelier(); }
            RegenererPageLocale();
        }
        else if (urlAffichee is null) { _ = OuvrirLaBonnePorte(); }
        else if (ficheAGarder && !SortieDeFicheConfirmee(urlAffichee)) { return; }
        else C?.Reload();
    }

    private void Retour()
    {
        if (C is null) { return; }
        // With no history to go back to, Back opens Mes Écrins.
        if (C.CanGoBack) { C.GoBack(); } else MontrerMesEcrins();
    }

    /// Efface l'habilitation et le parc gardes, passe par la deconnexion du
    /// cloud, puis efface les cookies (au plus tard 10 s apres).
    private async Task Deconnexion()
    {
        // Nothing is erased while a label sheet is still unguarded.
        if (C is null || !SortieDeFicheConfirmee(null)) { return; } // on reste, le code reste à imprimer
        habilitation.Effacer();
        memoireParc.Effacer();
        parc = [];
        parcOrganisation = "";
        parcLe = null;
        registreAtelier = null;
        // Le role est oublie jusqu'a la prochaine connexion.
        roleRoute = studio = exploitant = false;
        itemAtelier.Visible = false;
        deconnexionEnCours = true;
        journal.Ecrire("déconnexion");
        C.Navigate(Regles.BaseCloud + "/deconnexion?app=studio");
        // If the cloud never answers, the cookies are still cleared after 10 s.
        // TerminerDeconnexion runs once, because the first call clears deconnexionEnCours and the
        // later one returns.
        await Task.Delay(10_000); // de toute façon, si le cloud ne répond plus
        TerminerDeconnexion();
    }

    private void TerminerDeconnexion()
    {
        if (!deconnexionEnCours || C is null) { return; }
        deconnexionEnCours = false;
        // Cookies are cleared only after the cloud logout has been given its chance.
        C.CookieManager.DeleteAllCookies();
        C.Navigate(Regles.UrlStudio);
    }

    private void APropos()
    {
        string moteur;
        try { moteur = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch (Exception) { moteur = "?"; }
        Message("À propos d'Écrin Studio", $"Écrin Studio {VersionApp.Numero} pour Windows\nMoteur WebView2 {moteur}\n\n© ORLANE ÉLECTRICITÉ — MAISON ORLANE\nhttps://www.maison-orlane.example");
    }

    private void OuvrirJournal()
    {
        if (File.Exists(journal.Chemin)) { MontrerFichier(journal.Chemin); }
    }

    /// La mise a jour : manifeste lu, installeur telecharge et verifie, puis
    /// lance ; l'application se ferme pour le laisser faire.
    private async Task VerifierMiseAJour(bool manuel)
    {
        // A second check while one runs is ignored, whether manual or automatic.
        if (miseAJourEnCours) { return; }
        miseAJourEnCours = true;
        try
        {
            using var fin = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var m = await MiseAJour.Lire(cloud.Http, fin.Token);
            if (m is null)
            {
                if (manuel) { Message("Mise à jour", "Le canal de mise à jour ne répond pas. Réessayez plus tard."); }
                return;
            }
            if (!Regles.PlusRecente(m.Version, VersionApp.Numero))
            {
                if (manuel) { Message("Mise à jour", $"Écrin Studio est à jour ({VersionApp.Numero})."); }
                return;
            }
            // Notes longer than 600 characters are cut, with an ellipsis added.
            var notes = m.Notes.Length > 0 ? "\n\n" + (m.Notes.Length > 600 ? m.Notes[..600] + "…" : m.Notes) : "";
            if (!Choisir("Mise à jour disponible",
                    $"Écrin Studio {m.Version} est disponible (vous avez {VersionApp.Numero}).{notes}",
                    "Installer maintenant", "Plus tard", true))
            {
                return;
            }
            // Pas d'installation au-dessus d'une fiche d'étiquette non gardée.
            if (!SortieDeFicheConfirmee(null)) { return; }
            Bandeau($"Téléchargement d'Écrin Studio {m.Version}…");
            using var tele = new CancellationTokenSource(TimeSpan.FromMinutes(20));
            var barre = new Progress<int>(p => bandeauTexte.Text = $"Téléchargement d'Écrin Studio {m.Version}… {p} %");
            var (installeur, erreur) = await MiseAJour.Telecharger(cloud.Http, m, Dossiers.MisesAJour, barre, tele.Token);
            CacherBandeau();
            if (installeur is null)
            {
                journal.Ecrire($"mise à jour {m.Version} : {erreur}");
                Message("Mise à jour non installée", $"Écrin Studio {m.Version} n'a pas été installé : {erreur}. Rien n'a été lancé ; l'application réessaiera au prochain lancement.");
                return;
            }
            journal.Ecrire($"mise à jour {m.Version} : empreinte vérifiée, installation lancée");
            MiseAJour.Lancer(installeur);
            // Set before Close so neither the sheet check nor the 700 ms delay holds up the
            // installer.
            fermetureConfirmee = true;
            Close(); // le programme d'installation remplace DalleZo.exe
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            journal.Ecrire($"mise à jour : {ex.GetType().Name}");
            if (manuel) { Message("Mise à jour", $"La mise à jour n'a pas pu être lancée ({ex.GetType().Name})."); }
        }
        finally { miseAJourEnCours = false; }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Une fiche d'étiquette à l'écran : on ne ferme pas sans l'accord.
        if (!fermetureConfirmee && e.CloseReason == CloseReason.UserClosing && !SortieDeFicheConfirmee(null))
        {
            e.Cancel = true;
            return;
        }
        // Sur le cloud, la page a un instant pour se ranger avant la fermeture.
        if (!fermetureConfirmee && e.CloseReason == CloseReason.UserClosing
            && C is not null && urlAffichee is not null && Regles.HoteAutorise(urlAffichee))
        {
            e.Cancel = true;
            fermetureConfirmee = true;
            _ = Task.WhenAny(C.ExecuteScriptAsync("window.norvenixAvantDeQuitter ? window.norvenixAvantDeQuitter() : 0"),
                Task.Delay(700)).ContinueWith(_ => SurLeFil(Close), TaskScheduler.Default);
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        GarderPlacement();
        minuteurReessai.Stop();
        NetworkChange.NetworkAvailabilityChanged -= SurReseauChange;
        NetworkChange.NetworkAddressChanged -= SurReseauChange;
        chercheur.Dispose();
        cloud.Dispose();
        journal.Ecrire("fermeture");
        base.OnFormClosed(e);
    }

    /// La fenêtre revient au premier plan, sortie de la réduction s'il le faut.
    public void RamenerAuPremierPlan()
    {
        if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; }
        Activate();
        BringToFront();
    }

    /// Les cookies du WebView2 pour une adresse, lus sur le fil de la fenêtre.
    private Task<string> CookiesPour(Uri u)
    {
        // CoreWebView2 may only be used on the window's thread. Invoke runs the call there and
        // hands back its Task, so the caller waits for the cookies, not the window's thread.
        if (InvokeRequired) { return (Task<string>)Invoke(() => CookiesPour(u)); }
        return CookiesDuChargement(u);
    }

    private async Task<string> CookiesDuChargement(Uri u)
    {
        // Before the engine is ready there are no cookies to read.
        if (C is null) { return ""; }
        // GetLeftPart(Path) drops the query and fragment before the cookie lookup.
        var cookies = await C.CookieManager.GetCookiesAsync(u.GetLeftPart(UriPartial.Path));
        // Joined as a Cookie header, for example "a=1; b=2".
        return string.Join("; ", cookies.Select(c => $"{c.Name}={c.Value}"));
    }

    /// La fenêtre revient à l'endroit et à la taille du dernier lancement
    /// (fenetre.json).
    private string FichierPlacement => Path.Combine(Dossiers.App, "fenetre.json");

    private void RestaurerPlacement()
    {
        try
        {
            if (!File.Exists(FichierPlacement)) { return; }
            var g = System.Text.Json.JsonSerializer.Deserialize<int[]>(File.ReadAllText(FichierPlacement));
            // The file holds five integers: x, y, width, height, and 1 when maximised.
            if (g is not { Length: 5 }) { return; }
            // Width and height are raised to the minimum size. A saved 800 × 500 opens at 1050 ×
            // 640.
            var position = new Rectangle(g[0], g[1], Math.Max(g[2], MinimumSize.Width), Math.Max(g[3], MinimumSize.Height));
            // A position that meets no current screen's working area is ignored, and the window
            // stays centred.
            if (!Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(position))) { return; } // l'ecran a disparu
            StartPosition = FormStartPosition.Manual;
            Bounds = position;
            if (g[4] == 1) { WindowState = FormWindowState.Maximized; }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
    }

    private void GarderPlacement()
    {
        try
        {
            // When the window is maximised or minimised, RestoreBounds keeps the normal size for
            // the next launch.
            var bornes = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            File.WriteAllText(FichierPlacement, System.Text.Json.JsonSerializer.Serialize(new[] { bornes.X, bornes.Y, bornes.Width, bornes.Height, WindowState == FormWindowState.Maximized ? 1 : 0 }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // ---- Helpers ----

    private void SurLeFil(Action a)
    {
        // Callbacks arriving after the window is disposed, or before its handle exists, are
        // dropped.
        if (IsDisposed || !IsHandleCreated) { return; }
        try { BeginInvoke(a); }
        catch (InvalidOperationException) { } // fermeture au moment du rappel
    }

    /// Hors application : c'est le navigateur par defaut qui sert.
    private static void OuvrirDehors(Uri u)
    {
        // Only http and https addresses are handed to the shell.
        if (u.Scheme is not ("http" or "https")) { return; }
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
    }

    private static void MontrerFichier(string chemin)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{chemin}\"") { UseShellExecute = false }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
    }

    private void Message(string titre, string texte)
    {
        journal.Ecrire($"message : {titre}");
        var page = new TaskDialogPage { Caption = "Écrin Studio", Heading = titre, Text = texte };
        page.Buttons.Add(TaskDialogButton.OK);
        TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner);
    }

    private bool Choisir(string titre, string texte, string premier, string second, bool premierParDefaut)
    {
        var bPremier = new TaskDialogButton(premier);
        var bSecond = new TaskDialogButton(second);
        var page = new TaskDialogPage
        {
            Caption = "Écrin Studio", Heading = titre, Text = texte,
            Buttons = { bPremier, bSecond },
            DefaultButton = premierParDefaut ? bPremier : bSecond,
            AllowCancel = true,
        };
        // Returns true only for the first button; any other way of closing the dialog returns
        // false.
        return TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner) == bPremier;
    }

    private void Bandeau(string texte, string? bouton = null, Action? action = null)
    {
        bandeauTexte.Text = texte;
        bandeauAction = action;
        bandeauBouton.Text = bouton ?? "";
        bandeauBouton.Visible = bouton is not null;
        bandeau.Visible = true;
        // Restarting the timer gives every new banner its full 12 s.
        bandeauMinuteur.Stop();
        bandeauMinuteur.Start();
    }

    private void CacherBandeau()
    {
        bandeauMinuteur.Stop();
        bandeau.Visible = false;
        bandeauAction = null;
    }
}

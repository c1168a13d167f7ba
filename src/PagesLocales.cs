/*
 * Builds, as HTML strings, the two pages the app shows itself, the offline screen and the
 * workshop, from the view records it is given, and tells which of them an address points to.
 * HorsLigne and Atelier each assemble a body with a StringBuilder, passing outside text through
 * Echapper, then hand it to Gabarit. Gabarit wraps the body with the shared inline style, a fresh
 * script nonce and a Content-Security-Policy. Its script sends each click on a data-geste element
 * back to the host through the WebView2 postMessage channel. PageDe reverses Adresse, accepting
 * only https addresses on Hote whose path is exactly one of the two page names.
 */
using System.Text;

namespace DalleZo;

/// Pages que l'application prépare elle-même : l'écran hors ligne et l'atelier
/// sont rédigés sur ce PC et montrés à partir d'une adresse dont le chemin est
/// choisi par le programme.
///
/// La page renvoie les gestes avec window.chrome.webview.postMessage.
public static class PagesLocales
{
    /// Adresse dont le chemin désigne la page à montrer.
    public const string Hote = "pages.dallezo.example";
    /// <summary>
    /// These two names are the only paths PageDe accepts, and the script also sends them back as
    /// its page field, so renaming one changes both the address and what the host receives.
    /// </summary>
    public const string PageHorsLigne = "hors-ligne.html";
    public const string PageAtelier = "atelier.html";

    /// Palette Écrin Studio (or #D8AB6A sur blanc), Montserrat embarquée — aucune
    /// ressource externe : les pages marchent hors ligne.
    private const string Style = """
@font-face{font-family:"Montserrat";src:url("montserrat.woff2") format("woff2");font-weight:100 900}
:root{color-scheme:light;--fond:#f4f1ec;--carte:#fff;--carte2:#f7f4ef;--texte:#1a1714;--attenue:#6b645b;--filet:rgba(26,23,20,.10);--filet2:rgba(26,23,20,.18);--or-fond:#d8ab6a;--or-survol:#e3bb80;--sur-or:#1a1714}
*{margin:0;padding:0;box-sizing:border-box}
body{font-family:"Montserrat","Segoe UI",system-ui,sans-serif;font-size:14px;line-height:1.55;color:var(--texte);background:var(--fond)}
.barre{position:sticky;top:0;height:56px;display:flex;align-items:center;gap:18px;padding:0 24px;background:rgba(255,255,255,.86);border-bottom:1px solid var(--filet)}
.marque{font-weight:700;letter-spacing:.22em;font-size:15px}
.chemin{color:var(--attenue);font-size:13px}.chemin b{color:var(--texte);font-weight:600}
.zone{max-width:1080px;margin:0 auto;padding:28px 24px 48px}
h1{font-size:26px;font-weight:700;letter-spacing:-.01em}
.sous{color:var(--attenue);margin:2px 0 14px}
h2{font-size:12px;font-weight:700;letter-spacing:.12em;text-transform:uppercase;color:var(--attenue);margin:28px 0 12px}
.bandeau{margin:12px 0 14px;padding:10px 14px;border:1px solid var(--filet2);border-radius:10px;background:var(--carte2)}
.carte{background:var(--carte);border:1px solid var(--filet);border-radius:13px;padding:16px 20px;box-shadow:0 1px 2px rgba(46,38,26,.06),0 4px 14px rgba(46,38,26,.05)}
.carte p+p{margin-top:8px}
.liste{padding:4px 20px}
.ligne{display:flex;align-items:center;gap:14px;padding:12px 0;border-bottom:1px solid var(--filet)}.ligne:last-child{border-bottom:0}
.corps{flex:1;min-width:0}
.liste>.note{padding:12px 0}
.note{color:var(--attenue);font-size:13px}
.actions{display:flex;gap:8px;flex-wrap:wrap;margin-top:14px}
.btn{display:inline-flex;align-items:center;justify-content:center;min-height:36px;padding:0 16px;border-radius:9px;border:1px solid var(--filet2);background:var(--carte);color:var(--texte);cursor:pointer;font:inherit;font-size:12px;font-weight:700;letter-spacing:.12em;text-transform:uppercase;white-space:nowrap}
.btn:hover{background:var(--carte2)}
.btn.or{background:var(--or-fond);border-color:var(--or-fond);color:var(--sur-or)}.btn.or:hover{background:var(--or-survol)}
.btn.petit{min-height:30px;padding:0 12px;font-size:11px}
.btn[disabled]{opacity:.5;cursor:not-allowed}
:focus-visible{outline:2px solid var(--or-fond);outline-offset:2px}
.pied{margin-top:28px;color:var(--attenue);font-size:12px}
""";

    public static Uri Adresse(string page) =>
        new("https://" + Hote + "/" + page);

    /// Nom de la page d'une adresse préparée ici ; null sinon.
    public static string? PageDe(Uri? u) =>
        u is null
        || !u.IsAbsoluteUri
        || u.Scheme != Uri.UriSchemeHttps
        || !u.Host.Equals(Hote, StringComparison.OrdinalIgnoreCase)
        || u.AbsolutePath.TrimStart('/') is not (PageHorsLigne or PageAtelier)
            ? null
            : u.AbsolutePath.TrimStart('/');

    /// <summary>
    /// Replaces the five HTML-special characters with entities, so the result fits both element
    /// text and double-quoted attributes. Null or empty input gives "". For example, a&lt;b &amp;
    /// 'c' becomes a&amp;lt;b &amp;amp; &amp;#39;c&amp;#39;. The extra 16 in the capacity only
    /// leaves room for a few expansions.
    /// </summary>
    public static string Echapper(string? s)
    {
        if (string.IsNullOrEmpty(s))
            return "";
        var b = new StringBuilder(s.Length + 16);
        foreach (var c in s)
            b.Append(c switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                '\'' => "&#39;",
                _ => c.ToString(),
            });
        return b.ToString();
    }

    /// <summary>
    /// Converts to the machine's local time zone, then formats with the invariant culture, so the
    /// digits and separators do not follow the user's regional settings. The pattern uses a 24-hour
    /// clock, with the literal "à" between the date and the time.
    /// </summary>
    public static string DateLisible(DateTimeOffset quand) =>
        quand.ToLocalTime().ToString("dd/MM/yyyy 'à' HH:mm",
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Sections come in a fixed order: status banner, status card with the two action buttons,
    /// devices found on the network, then the kept list. The countdown span with id prochaine is
    /// written with an ellipsis only; no number of seconds is put in it here.
    /// </summary>
    public static string HorsLigne(VueHorsLigne v, string versionApp)
    {
        var s = new StringBuilder();
        s.Append("<h1>Mes Écrins</h1>");
        s.Append("<p class=\"bandeau\"><b>Hors ligne</b> — l'application réessaie toute seule ; prochaine tentative dans <span id=\"prochaine\">…</span> s — ")
         .Append(v.ParcLe is { } l
             ? "liste du " + Echapper(DateLisible(l))
             : "aucune liste gardée sur ce PC")
         .Append("</p>");

        s.Append("<div class=\"carte\"><p>").Append(Echapper(v.Motif)).Append("</p><p class=\"note\">");
        // Three cases. A valid access with a known expiry shows until when it holds. A known
        // expiry without validity shows that it has expired. No expiry at all says there is no
        // access yet. If HabilitationValide is true but HabilitationExpire is null, the third
        // message is shown.
        if (v.HabilitationValide && v.HabilitationExpire is { } ok)
            s.Append("Accès local valable jusqu'au ").Append(Echapper(DateLisible(ok)))
                .Append(v.Organisation.Length > 0 ? " — " + Echapper(v.Organisation) : "")
                .Append(". Les Écrins de ce réseau restent configurables.");
        else if (v.HabilitationExpire is { } ko)
            s.Append("Habilitation locale expirée le ").Append(Echapper(DateLisible(ko)))
                .Append(" : reconnectez-vous une fois avec Internet. Sans elle, aucun Écrin ne s'ouvre, même sur ce réseau.");
        else
            s.Append("Pas encore d'habilitation locale sur ce PC : connectez-vous une fois avec Internet. Sans elle, aucun Écrin ne s'ouvre, même sur ce réseau.");
        s.Append("</p><p class=\"actions\"><button class=\"btn or\" type=\"button\" data-geste=\"reessayer\">Réessayer maintenant</button>")
         .Append("<button class=\"btn\" type=\"button\" data-geste=\"actualiser\">Chercher à nouveau</button></p></div>");

        s.Append("<h2>Sur ce réseau</h2><div class=\"carte liste\">");
        // Found entries with an empty Serie are dropped, and the rest are sorted by Nom under the
        // current culture. The same list is used again below to decide which kept devices are on
        // this network.
        var trouvees = v.Reseau.Where(x => x.Serie.Length > 0).OrderBy(
            x => x.Nom, StringComparer.CurrentCulture).ToList();
        if (trouvees.Count == 0)
            s.Append("<p class=\"note\">Recherche des Écrins de ce réseau… Rien n'apparaît ? Ce PC doit être sur le réseau de la maison (Wi-Fi ou câble), un réseau que Windows dit « privé », et Écrin Studio autorisé par le pare-feu de Windows.</p>");
        foreach (var t in trouvees)
        {
            // The name becomes the title only when it is non-empty and differs from the serial.
            // Otherwise the serial is the title and is not repeated in the note. With Nom "Salon",
            // Serie "X1", Hote "h", Port 80 and Version "2", the title is Salon and the note reads
            // X1 · h:80 · v2. With Nom empty, the title is X1 and the note reads h:80 · v2.
            var avecNom = t.Nom.Length > 0 && t.Nom != t.Serie;
            s.Append("<div class=\"ligne\"><div class=\"corps\"><b>")
             .Append(Echapper(avecNom ? t.Nom : t.Serie))
             .Append("</b><div class=\"note\">")
             .Append(Echapper(string.Join(" · ", new[]
             {
                 avecNom ? t.Serie : "",
                 t.Hote + ":" + t.Port,
                 t.Version.Length > 0 ? "v" + t.Version : "",
             }.Where(x => x.Length > 0))))
             .Append("</div></div>");
            // The button is only clickable when the local access is valid; otherwise a disabled
            // variant carrying no data-geste is written.
            s.Append(BoutonConfigurer(t.Serie, v.HabilitationValide));
            s.Append("</div>");
        }
        s.Append("</div>");

        s.Append("<h2>Mon parc — liste gardée</h2><div class=\"carte liste\">");
        if (v.Parc.Count is 0)
            s.Append("<p class=\"note\">Aucun Écrin dans la liste gardée sur ce PC.</p>");
        // Kept devices are compared with the found ones on their normalised serial. A kept entry
        // with an empty serial is never counted as on this network.
        foreach (var b in v.Parc.OrderBy(x => x.Nom, StringComparer.CurrentCulture))
        {
            // Un Écrin est sur ce réseau s'il figure parmi ceux trouvés ; sinon
            // il se joint par le tunnel.
            var surCeReseau = b.Serie.Length > 0
                      && trouvees.Any(x => Regles.SerieNormalisee(x.Serie) == Regles.SerieNormalisee(b.Serie));
            s.Append("<div class=\"ligne\"><div class=\"corps\"><b>").Append(Echapper(b.Nom)).Append("</b>")
             .Append("<div class=\"note\">").Append(Echapper(b.Serie)).Append(surCeReseau
                 ? " · sur ce réseau"
                 : " · hors de ce réseau : par le tunnel, quand Internet revient").Append("</div></div>");
            // Devices reached through the tunnel get no Configure button at all, whatever the
            // access state.
            if (surCeReseau)
                s.Append(BoutonConfigurer(b.Serie, v.HabilitationValide));
            s.Append("</div>");
        }
        s.Append("</div>");
        return Gabarit("Mes Écrins — hors ligne", "Hors ligne", s.ToString(), PageHorsLigne, versionApp);
    }

    /// <summary>
    /// The disabled variant has neither data-geste nor data-serie. The page script also skips
    /// disabled elements, so it can never post a configurer message.
    /// </summary>
    private static string BoutonConfigurer(string serie, bool habilite) =>
        habilite
            ? "<button class=\"btn petit or\" type=\"button\" data-geste=\"configurer\" data-serie=\"" + Echapper(serie) + "\">Configurer</button>"
            : "<button class=\"btn petit\" type=\"button\" disabled aria-disabled=\"true\" title=\"Sans habilitation locale : connectez-vous une fois avec Internet\">Configurer</button>";

    public static string Atelier(VueAtelier v, string versionApp)
    {
        var s = new StringBuilder();
        s.Append("<h1>Atelier</h1><p class=\"sous\">Les mini-PC NORVENIX de ce réseau : fabriquer un Écrin, imprimer son étiquette, la refaire.</p>");
        if (v.Message.Length > 0)
            s.Append("<p class=\"bandeau\">").Append(Echapper(v.Message)).Append("</p>");
        // Without a registry answer, this note is the only warning shown. Which action each line
        // offers still comes entirely from l.Etat.Geste.
        if (!v.RegistreLu)
            s.Append("<p class=\"note\">Le registre n'a pas encore répondu : seul un mini-PC neuf peut être fabriqué, aucune étiquette n'est proposée à refaire.</p>");
        s.Append("<div class=\"carte liste\">");
        if (v.Lignes.Count is 0)
            s.Append("<p class=\"note\">Recherche des mini-PC NORVENIX sur ce réseau… Le mini-PC doit être allumé, branché au même réseau que ce PC, et son logiciel Écrin installé (clé noire).</p>");
        foreach (var l in v.Lignes)
        {
            // Le nom enregistré s'il existe, sinon l'identifiant d'atelier.
            var titre = l.Box.Enregistree ? l.Box.Nom : "Écrin " + Regles.IdentifiantAtelier(l.Box);
            s.Append("<div class=\"ligne\"><div class=\"corps\"><b>").Append(Echapper(titre)).Append("</b>")
             .Append("<div class=\"note\">").Append(Echapper(l.Box.Hote + (l.Box.Version.Length > 0 ? " (v" + l.Box.Version + ")" : "") + " · " + l.Etat.Mention)).Append("</div></div>");
            // While a build is running, both the Fabriquer and Refaire buttons are disabled. The
            // script's disabled check then stops their clicks from being posted.
            var inerte = v.FabricationEnCours ? " disabled aria-disabled=\"true\"" : "";
            // Any other Geste value leaves the line with no button.
            switch (l.Etat.Geste)
            {
                case GesteAtelier.Fabriquer:
                    s.Append("<button class=\"btn petit or\" type=\"button\" data-geste=\"fabriquer\" data-cle=\"").Append(Echapper(l.Box.Cle)).Append('"').Append(inerte).Append(">Fabriquer</button>");
                    break;
                case GesteAtelier.RefaireEtiquette:
                    s.Append("<button class=\"btn petit\" type=\"button\" data-geste=\"refaire\" data-cle=\"").Append(Echapper(l.Box.Cle)).Append('"').Append(inerte)
                        .Append(" title=\"Étiquette perdue ou jamais imprimée : la fiche console de cet Écrin, où « Nouvelle étiquette (nouveau code) » en fabrique une neuve. L'ancienne cesse de valoir.\">Refaire l'étiquette</button>");
                    break;
            }
            s.Append("</div>");
        }
        // Actualiser and console are never disabled, even during a build.
        s.Append("</div><p class=\"actions\"><button class=\"btn\" type=\"button\" data-geste=\"actualiser\">Actualiser</button>")
         .Append("<button class=\"btn\" type=\"button\" data-geste=\"console\">Console d'exploitation</button></p>");
        return Gabarit("Atelier — Écrin Studio", "Atelier", s.ToString(), PageAtelier, versionApp);
    }

    /// Enveloppe HTML des pages locales (nonce de script, CSP sans ressource
    /// externe), intitulée Écrin Studio.
    private static string Gabarit(string titre, string chemin, string corps, string page, string versionApp)
    {
        // 18 random bytes encode to 24 base64 characters with no padding. A fresh nonce for each
        // render means only the script written in this same output matches the CSP.
        var nonce = Convert.ToBase64String(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(18));
        // The CSP forbids everything by default. It allows the inline style element, fonts and
        // images from the page's own origin (so montserrat.woff2 resolves against Hote), data:
        // images, and only the nonce-matching script. The page value goes into the script string
        // unescaped; the shown callers pass only the two constants. The try/catch keeps a click
        // harmless when window.chrome.webview is absent.
        return "<!doctype html><html lang=\"fr\"><head>"
            + "<meta charset=\"utf-8\">"
            + "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; font-src 'self'; img-src 'self' data:; script-src 'nonce-"
            + nonce + "'; base-uri 'none'; form-action 'none'\">"
            + "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">"
            + "<title>" + Echapper(titre) + "</title><style>" + Style + "</style></head><body>"
            + "<header class=\"barre\"><span class=\"marque\">ÉCRIN</span>"
            + "<span class=\"chemin\">Studio · <b>" + Echapper(chemin) + "</b></span></header>"
            + "<main class=\"zone\">" + corps + "<p class=\"pied\">Écrin Studio " + Echapper(versionApp) + " pour Windows</p></main>"
            + "<script nonce=\"" + nonce + "\">(function(){document.addEventListener('click',function(e){"
            + "var b=e.target.closest&&e.target.closest('[data-geste]');if(!b||b.disabled)return;"
            + "try{window.chrome.webview.postMessage({page:'" + page + "',geste:b.getAttribute('data-geste'),serie:b.getAttribute('data-serie')||'',cle:b.getAttribute('data-cle')||''});}catch(x){}"
            + "});})();</script></body></html>";
    }
}

/*
 * Static helpers, with no WinForms dependency, that derive every service address from one studio
 * URL, classify URLs and host names, check typed local box addresses, parse query strings and
 * build JavaScript snippets for the embedded page. UrlStudio is read once when the type
 * initializes, and BaseCloud and the private HoteDeBase are derived from it, so the address
 * properties and host checks all follow that one value. Chemin supplies decoded paths, and
 * Parametres/PremierParametre supply decoded query pairs to the URL predicates. Local addresses go
 * through AdresseLocale, then HoteAutorise, then EstIPv4Privee, and AdresseSessionBox is built on
 * AdresseLocale.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace DalleZo;

/// <summary>
/// Règles de navigation et d'adresses, sans dépendance à WinForms.
/// </summary>
public static class Regles
{
    /// <summary>
    /// URL scheme of the app's own links; SerieAOuvrir and LienDeLApp compare it
    /// case-insensitively.
    /// </summary>
    public const string SchemaApp = "dallezo";

    /// <summary>
    /// Read only once, at type initialization. An unset or empty DALLEZO_URL falls back to the
    /// built-in studio address, so a new value takes effect only after a restart.
    /// </summary>
    public static readonly string UrlStudio =
        Environment.GetEnvironmentVariable("DALLEZO_URL") is { Length: > 0 } v
            ? v
            : "https://pro.boitier.example/studio";

    /// <summary>
    /// Must stay declared after UrlStudio because static initializers run in text order. A studio
    /// URL ending in "/studio" loses that suffix to give the site root, and any other URL is used
    /// unchanged.
    /// </summary>
    public static readonly string BaseCloud =
        UrlStudio.EndsWith("/studio", StringComparison.Ordinal)
            ? UrlStudio[..^"/studio".Length]
            : UrlStudio;

    public const string CanalMaj = "https://www.boitier.example/studio/maj/windows.json";

    public const string ApiFlotte = "https://my.boitier.example";

    public const int PortBoxParDefaut = 8000;

    /// <summary>
    /// These two hang off the studio URL itself, while the three below hang off BaseCloud.
    /// </summary>
    public static string UrlJetonLocal => $"{UrlStudio}/jeton-local";
    public static string UrlParc => $"{UrlStudio}/api/parc";

    public static string UrlMoi => $"{BaseCloud}/api/moi";
    public static string UrlFabriquer => $"{BaseCloud}/admin/api/fabriquer";
    public static string UrlRegistreAtelier => $"{BaseCloud}/admin/api/parc";

    /// <summary>
    /// Lower-cased host of BaseCloud, or null if BaseCloud is not absolute. Every host comparison
    /// below uses it, and a null result makes them reject.
    /// </summary>
    static string? HoteDeBase()
        => Uri.TryCreate(BaseCloud, UriKind.Absolute, out var base_)
            ? base_.Host.ToLowerInvariant()
            : null;

    /// <summary>
    /// Identifiant d'atelier d'une Box : son empreinte, ou à défaut son numéro de série.
    /// </summary>
    public static string IdentifiantAtelier(BoxTrouvee b)
        => b.Empreinte.Length > 0 ? b.Empreinte : b.Serie;

    /// <summary>
    /// An unregistered box is always Fabriquer, whatever the status. A null status becomes "" and,
    /// like any unknown status, falls to "déjà fabriqué" with no action. Only en_stock and
    /// reinitialise allow RefaireEtiquette.
    /// </summary>
    public static EtatAtelier EtatAtelier(bool enregistree, string? statut)
    {
        if (!enregistree)
        {
            return new EtatAtelier("à fabriquer", GesteAtelier.Fabriquer);
        }
        return (statut ?? "") switch
        {
            "en_stock" => new EtatAtelier("fabriqué, en stock", GesteAtelier.RefaireEtiquette),
            "reinitialise" => new EtatAtelier("rendu à l'atelier", GesteAtelier.RefaireEtiquette),
            "en_service" => new EtatAtelier("en service chez son client", GesteAtelier.Aucun),
            "suspendu" => new EtatAtelier("suspendu", GesteAtelier.Aucun),
            _ => new EtatAtelier("déjà fabriqué", GesteAtelier.Aucun),
        };
    }

    /// <summary>
    /// Boxes are sorted by Serie with ordinal comparison, so the same set gives the same JSON
    /// whatever the discovery order. Each box becomes four strings, with the address written as
    /// host:port.
    /// </summary>
    public static string AppelReseau(IEnumerable<BoxTrouvee> boxes)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(
            boxes.OrderBy(b => b.Serie, StringComparer.Ordinal)
                .Select(b => new Dictionary<string, string>
                {
                    ["serie"] = b.Serie,
                    ["adresse"] = $"{b.Hote}:{b.Port}",
                    ["version"] = b.Version,
                    ["nom"] = b.Nom,
                })
                .ToList(),
            JsonSur);
        // The guard makes the script a no-op on pages where window.DalleZo.reseau is not defined.
        return "window.DalleZo && window.DalleZo.reseau && " +
               $"window.DalleZo.reseau({json});";
    }

    /// <summary>
    /// A null token is passed as JavaScript null. A string is serialized with JsonSur, so it lands
    /// as a quoted literal with quotes and HTML-sensitive characters escaped.
    /// </summary>
    public static string AppelRenouvellement(string? jeton)
        => "if (window.norvenixRenouvelerSession) window.norvenixRenouvelerSession(" +
           (jeton is { } j ? System.Text.Json.JsonSerializer.Serialize(j, JsonSur) : "null") + ");";

    /// <summary>
    /// The default JavaScript encoder escapes HTML-sensitive and non-ASCII characters in the JSON
    /// these scripts embed.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions JsonSur = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Default,
    };

    /// <summary>
    /// Finds the button of the form whose action ends in "/nouveau-code", scrolls it to the centre
    /// and outlines it. The script returns 'ok' or 'absent', so the caller can tell whether the
    /// button existed.
    /// </summary>
    public const string ScriptNouveauCode =
        "(function () {\r\n" +
        "  var b = document.querySelector('form[action$=\"/nouveau-code\"] button');\r\n" +
        "  if (!b) { return 'absent'; }\r\n" +
        "  b.scrollIntoView({block: 'center'});\r\n" +
        "  b.style.outline = '2px solid #D8AB6A';\r\n" +
        "  b.style.outlineOffset = '4px';\r\n" +
        "  return 'ok';\r\n" +
        "})();";

    /// <summary>
    /// Runs only in the top frame, and only when the WebView2 bridge exists. When window.webkit is
    /// absent, it defines a non-writable messageHandlers.norvenixSession that forwards through
    /// WebView2. POST forms aimed at /admin/box/&lt;36-char id&gt;/livret are caught in the capture
    /// phase. Their string fields are sent to the host instead of being submitted.
    /// </summary>
    public const string ScriptPont =
        "(function () {\r\n" +
        "  if (window !== window.top || !window.chrome || !window.chrome.webview) { return; }\r\n" +
        "  var envoyer = function (m) { try { window.chrome.webview.postMessage(m); } catch (e) {} };\r\n" +
        "  var pont = function (nom) { return { postMessage: function (corps) { envoyer({ norvenix: nom, corps: corps === undefined ? null : corps }); } }; };\r\n" +
        "  if (!window.webkit) {\r\n" +
        "    try {\r\n" +
        "      Object.defineProperty(window, 'webkit', { value: { messageHandlers: { norvenixSession: pont('session') } }, configurable: false, writable: false });\r\n" +
        "    } catch (e) {}\r\n" +
        "  }\r\n" +
        "  window.addEventListener('afterprint', function () { envoyer({ norvenix: 'imprime' }); });\r\n" +
        "  document.addEventListener('submit', function (ev) {\r\n" +
        "    var f = ev.target;\r\n" +
        "    if (!f || !f.getAttribute || (f.getAttribute('method') || '').toLowerCase() !== 'post') { return; }\r\n" +
        "    var action;\r\n" +
        "    try { action = new URL(f.getAttribute('action') || '', location.href); } catch (e) { return; }\r\n" +
        "    if (!/^\\/admin\\/box\\/[0-9a-fA-F-]{36}\\/livret$/.test(action.pathname)) { return; }\r\n" +
        "    ev.preventDefault();\r\n" +
        "    var champs = {};\r\n" +
        "    new FormData(f).forEach(function (v, k) { if (typeof v === 'string') { champs[k] = v; } });\r\n" +
        "    envoyer({ norvenix: 'livret', action: action.href, champs: champs });\r\n" +
        "  }, true);\r\n" +
        "})();";

    /// <summary>
    /// Only the disposition type before the first ';' is checked, trimmed of spaces and tabs and
    /// lower-cased. Example: "Attachment; filename=a.pdf" gives true, while "inline" or null gives
    /// false.
    /// </summary>
    public static bool EstPieceJointe(string? disposition)
    {
        if (disposition is null) return false;
        var i = disposition.IndexOf(';');
        return (i < 0 ? disposition : disposition[..i]).Trim(' ', '\t').ToLowerInvariant() == "attachment";
    }

    /// <summary>
    /// Because the suffix starts with a dot, the bare tunnel domain itself does not match; a
    /// subdomain label is required.
    /// </summary>
    public static bool EstHoteDuTunnel(string? hote)
        => hote is not null && hote.ToLowerInvariant().EndsWith(".box.boitier.example", StringComparison.Ordinal);

    /// <summary>
    /// Accepts the bare cloud domain or any subdomain of it, compared in lower case; null or empty
    /// is rejected.
    /// </summary>
    public static bool EstHoteDuCloud(string? hote)
    {
        if (string.IsNullOrEmpty(hote)) return false;
        var h = hote.ToLowerInvariant();
        return h == "boitier.example" || h.EndsWith(".boitier.example", StringComparison.Ordinal);
    }

    /// <summary>
    /// True only for the studio home on BaseCloud's host, where the decoded path is exactly
    /// "/studio" or "/studio/". Query and fragment are ignored.
    /// </summary>
    public static bool EstMesEcrins(Uri? u)
    {
        if (u is null || !u.IsAbsoluteUri) return false;
        var base_ = HoteDeBase();
        return base_ is not null && u.Host.ToLowerInvariant() == base_ && Chemin(u) is "/studio" or "/studio/";
    }

    /// <summary>
    /// Expects /studio/site/&lt;id&gt;/configurer on BaseCloud's host, with the id a hyphenated
    /// 36-character GUID (format "D"). Empty segments are dropped by the split, so doubled or
    /// trailing slashes still match.
    /// </summary>
    public static string? IdDeConfigurer(Uri? u)
    {
        if (u is null || !u.IsAbsoluteUri) return null;
        var base_ = HoteDeBase();
        if (base_ is null || u.Host.ToLowerInvariant() != base_) return null;

        var p = Chemin(u).Split('/', StringSplitOptions.RemoveEmptyEntries);
        return p.Length == 4 && p[0] == "studio" && p[1] == "site" && p[3] == "configurer"
               && Guid.TryParseExact(p[2], "D", out _) ? p[2] : null;
    }

    /// <summary>
    /// Returns the raw serie value, not its normalized form. It gives null when serie is missing or
    /// holds only hyphens and spaces, which normalize to empty.
    /// </summary>
    public static string? SerieDeConfigurer(Uri? u)
    {
        if (IdDeConfigurer(u) is null) return null;
        var valeur = PremierParametre(u!, "serie");
        return valeur is not null && SerieNormalisee(valeur).Length > 0 ? valeur : null;
    }

    /// <summary>
    /// Handles app links whose host is "ouvrir". Example: serie "ab-12 34" normalizes to "AB1234"
    /// (length 6), so "ab-12 34" is returned as typed; an empty value or one longer than 24 after
    /// normalizing gives null.
    /// </summary>
    public static string? SerieAOuvrir(Uri? url)
    {
        if (url is null || !url.IsAbsoluteUri) return null;
        if (!string.Equals(url.Scheme, SchemaApp, StringComparison.OrdinalIgnoreCase)) return null;
        if (!string.Equals(url.Host, "ouvrir", StringComparison.OrdinalIgnoreCase)) return null;
        var valeur = PremierParametre(url, "serie");
        if (valeur is null) return null;
        var n = SerieNormalisee(valeur);
        return n.Length is > 0 and <= 24 ? valeur : null;
    }

    /// <summary>
    /// The lower-cased host of an app-scheme link names the requested action; any other scheme
    /// gives null.
    /// </summary>
    public static string? LienDeLApp(Uri? url)
        => url is not null && url.IsAbsoluteUri
           && string.Equals(url.Scheme, SchemaApp, StringComparison.OrdinalIgnoreCase)
        ? url.Host.ToLowerInvariant()
        : null;

    /// <summary>
    /// Recognizes the portal's logout page: HTTPS, a cloud host not starting with "auth.", and path
    /// /deconnexion with an optional trailing slash. If one query parameter is exactly app=studio,
    /// the result is false.
    /// </summary>
    public static bool EstDeconnexionDuPortail(Uri? url)
    {
        if (url is null || !url.IsAbsoluteUri) return false;
        if (url.Scheme != Uri.UriSchemeHttps) return false;
        if (!EstHoteDuCloud(url.Host))
            return false;
        if (url.Host.StartsWith("auth.", StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(url.AbsolutePath.TrimEnd('/'), "/deconnexion", StringComparison.OrdinalIgnoreCase))
            return false;
        return !url.Query.TrimStart('?').Split('&')
            .Any(x => string.Equals(x, "app=studio", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Upper-cases the value and strips hyphens and spaces so typed variants of a serial compare
    /// equal; all other characters are kept.
    /// </summary>
    public static string SerieNormalisee(string s)
        => s.ToUpperInvariant().Replace("-", "")
                              .Replace(" ", "");

    /// <summary>
    /// Accepts localhost, .local names, the cloud domain and its subdomains, then private IPv4
    /// literals, in that order. A null URL is rejected even though the parameter is non-nullable.
    /// </summary>
    public static bool HoteAutorise(Uri url)
    {
        if (url is null || !url.IsAbsoluteUri || string.IsNullOrEmpty(url.Host)) return false;
        var h = url.Host.ToLowerInvariant();

        // `localhost` et `*.local` pour le dev local.
        if (h == "localhost" || h.EndsWith(".local", StringComparison.Ordinal)) return true;
        if (h == "boitier.example" || h.EndsWith(".boitier.example", StringComparison.Ordinal)) return true;
        return EstIPv4Privee(h);
    }

    public static bool EstIPv4Privee(string h)
    {
        var parts = h.Split('.');
        if (parts.Length != 4) return false;
        var octets = new int[4];
        for (var i = 0; i < 4; i++)
        {
            if (parts[i].Length == 0 || parts[i].Length > 3 || !parts[i].All(c => c is >= '0' and <= '9')) return false;
            octets[i] = int.Parse(parts[i], CultureInfo.InvariantCulture);
            if (octets[i] > 255) return false;
        }
        // 10/8, 172.16-31/12, 192.168/16.
        if (octets[0] == 10) return true;
        if (octets[0] == 172 && octets[1] is >= 16 and <= 31) return true;
        if (octets[0] == 192 && octets[1] == 168) return true;
        return false;
    }

    /// <summary>
    /// True only when a is strictly newer. Pieces that are not integers are dropped and missing
    /// pieces count as 0. "1.10" vs "1.9" compares [1,10] with [1,9], and 10 &gt; 9 gives true;
    /// "1.0" vs "1" is equal, giving false.
    /// </summary>
    public static bool PlusRecente(string a, string b)
    {
        static List<int> Morceaux(string v)
            => v.Split('.')
                .Select(m => int.TryParse(m, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) ? (int?)n : null)
                .Where(n => n.HasValue)
                .Select(n => n!.Value)
                .ToList();
        var va = Morceaux(a);
        var vb = Morceaux(b);
        for (var i = 0; i < Math.Max(va.Count, vb.Count); i++)
        {
            var x = i < va.Count ? va[i] : 0;
            var y = i < vb.Count ? vb[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    /// <summary>
    /// For a tunnel host starting with "b-", returns the first label after that prefix with its
    /// casing kept, so "b-AB12.&lt;tunnel domain&gt;" gives "AB12". An empty label gives null.
    /// </summary>
    public static string? SerieDuTunnel(string? hote)
    {
        if (!EstHoteDuTunnel(hote) || !hote!.StartsWith("b-", StringComparison.OrdinalIgnoreCase)) return null;
        var reste = hote["b-".Length..];
        var finLabel = reste.IndexOf('.');
        return finLabel > 0 ? reste[..finLabel] : null;
    }

    /// <summary>
    /// Une adresse locale valable, sans schéma ni chemin ; le port par défaut
    /// est ajouté s'il manque.
    /// </summary>
    public static string? AdresseLocale(string adresse)
    {
        var a = adresse.Trim();
        foreach (var p in new[] { "http://", "https://" })
            if (a.StartsWith(p, StringComparison.OrdinalIgnoreCase)) a = a[p.Length..];
        var slash = a.IndexOfAny(new[] { '/', '?', '#' });
        if (slash >= 0) a = a[..slash];
        if (a.Length == 0 || a.Contains('@')) return null;
        if (!a.Contains(':')) a += $":{PortBoxParDefaut}";
        // The result must parse as an http URL whose host passes HoteAutorise, otherwise null.
        if (!Uri.TryCreate("http://" + a + "/", UriKind.Absolute, out var u) || !HoteAutorise(u)) return null;
        return a;
    }

    /// <summary>
    /// Null when the address fails AdresseLocale or the token is empty. The token is
    /// percent-escaped into the query.
    /// </summary>
    public static Uri? AdresseSessionBox(string adresse, string jeton)
    {
        var a = AdresseLocale(adresse);
        if (a is null || jeton.Length == 0) return null;
        return Uri.TryCreate($"http://{a}/studio/session?jeton={Uri.EscapeDataString(jeton)}", UriKind.Absolute, out var u)
            ? u
            : null;
    }

    /// <summary>
    /// The site id must be a hyphenated GUID, and the code 1–64 ASCII letters, digits or hyphens;
    /// anything else gives null.
    /// </summary>
    public static Uri? AdresseFiche(string siteId, string code)
    {
        if (!Guid.TryParseExact(siteId, "D", out _) || code.Length is 0 or > 64
            || !code.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')) return null;
        return new Uri($"{BaseCloud}/admin/etiquette/{siteId}?code={Uri.EscapeDataString(code)}");
    }

    /// <summary>
    /// Same length and character rule for the id, but no GUID format is required here.
    /// </summary>
    public static Uri? AdresseFicheConsole(string id)
    {
        if (id.Length is 0 or > 64 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')) return null;
        return new Uri($"{BaseCloud}/admin/box/{id}");
    }

    /// <summary>
    /// Relative URIs are cut at the first '#'. Absolute ones are rebuilt without the fragment
    /// component, which lets QuitteLaFiche compare two addresses.
    /// </summary>
    public static string AdresseSansAncre(Uri u)
    {
        if (!u.IsAbsoluteUri) return u.OriginalString.Split('#')[0];
        return u.GetComponents(
            UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host
            | UriComponents.Port | UriComponents.Path | UriComponents.Query,
            UriFormat.UriEscaped);
    }

    /// <summary>
    /// Adresse affichable : schéma, hôte, port et chemin, sans la requête
    /// ni l'ancre qui peuvent porter un jeton ou un code.
    /// </summary>
    public static string AdresseSansSecret(Uri? u)
    {
        if (u is null || !u.IsAbsoluteUri) return "?";
        try
        {
            return u.GetComponents(
                UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path,
                UriFormat.UriEscaped);
        }
        catch (InvalidOperationException)
        {
            return "?";
        }
    }

    /// <summary>
    /// HTTPS on BaseCloud's host with no query and the path /admin/box/&lt;GUID&gt;/livret. Unlike
    /// the bridge script's 36-character pattern, the id here must parse as a "D"-format GUID.
    /// </summary>
    public static bool EstEnvoiDuLivret(Uri? u)
    {
        if (u is null || !u.IsAbsoluteUri || u.Scheme != Uri.UriSchemeHttps) return false;
        var base_ = HoteDeBase();
        if (base_ is null || u.Host.ToLowerInvariant() != base_) return false;
        if (u.Query.Length > 0) return false;
        var p = Chemin(u).Split('/', StringSplitOptions.RemoveEmptyEntries);
        return p is { Length: 4 } &&  p[0] == "admin" && p[1] == "box" && Guid.TryParseExact(p[2], "D", out _)
               && p[3] == "livret";
    }

    /// <summary>
    /// Uses HoteAutorise rather than BaseCloud's host, so an etiquette page served from a local or
    /// .local host also counts.
    /// </summary>
    public static bool EstFicheEtiquette(Uri? u)
        => u is not null && HoteAutorise(u) && Chemin(u).StartsWith("/admin/etiquette/", StringComparison.Ordinal);

    /// <summary>
    /// Only main-frame navigations away from an etiquette page count. A POST to a path ending in
    /// /livret stays (false), and a reload leaves (true). Otherwise only a fragment jump to the
    /// same address stays: same URL plus "#top" gives false, another path gives true. A null method
    /// counts as GET.
    /// </summary>
    public static bool QuitteLaFiche(Uri? depuis, Uri vers, string methode, bool rechargement, bool cadrePrincipal)
    {
        if (!cadrePrincipal || depuis is null || !EstFicheEtiquette(depuis)) return false;
        if (string.Equals(methode ?? "GET", "POST", StringComparison.OrdinalIgnoreCase)
            && Chemin(vers).EndsWith("/livret", StringComparison.Ordinal)) return false;
        if (rechargement) return true;
        return vers.Fragment.Length <= 0 || !(AdresseSansAncre(vers) == AdresseSansAncre(depuis));
    }

    /// <summary>
    /// Returns the percent-decoded path; relative URIs give "", which matches none of the path
    /// tests.
    /// </summary>
    public static string Chemin(Uri u)
        => u.IsAbsoluteUri ? Uri.UnescapeDataString(u.AbsolutePath) : "";

    /// <summary>
    /// Splits on '&amp;' and then on the first '=', so a piece without '=' gets an empty value and
    /// "&amp;&amp;" yields an empty-key pair. Order and duplicates are kept, and '+' is not turned
    /// into a space.
    /// </summary>
    public static List<KeyValuePair<string, string>> Parametres(Uri u)
    {
        var l = new List<KeyValuePair<string, string>>();
        var q = u.IsAbsoluteUri ? u.Query : "";
        if (q.StartsWith('?')) q = q[1..];
        if (q.Length == 0) return l;
        foreach (var p in q.Split('&'))
        {
            var i = p.IndexOf('=');
            var k = i < 0 ? p : p[..i];
            var v = i < 0 ? "" : p[(i + 1)..];
            l.Add(new KeyValuePair<string, string>(Decoder(k), Decoder(v)));
        }
        return l;
    }

    static string Decoder(string s)
    {
        try
        {
            return Uri.UnescapeDataString(s);
        }
        catch (UriFormatException)
        {
            return s;   // une séquence invalide ne décode pas — la donnée fait foi
        }
    }

    /// <summary>
    /// Exact, case-sensitive key match; the first occurrence wins. Null means the key is absent,
    /// and "" means it is present without a value.
    /// </summary>
    public static string? PremierParametre(Uri u, string nom)
    {
        foreach (var p in Parametres(u))
            if (p.Key == nom) return p.Value;
        return null;
    }
}

// Remplaçant du cloud Écrin, qui ne peut pas être joint d'ici : pro., auth. et www.boitier.example,
// www.studio-updates.example et les tunnels b-<serie>.box.boitier.example. Un petit serveur
// ASP.NET Core, état en mémoire semé de graine.json (avec la part de l'exploitant : console,
// registre, fabrication, fiches d'étiquette et livret) ; chaque réponse se calcule de cet état et de
// la demande. La connexion (un service d'identité) n'est qu'une liste des comptes de la graine.
//
//   Cloud [--https 443 --pem cloud.pem] [--http PORT] [--installateur FICHIER.exe --version V]
//
// En HTTPS, un certificat fait au démarrage pour les noms du cloud (écrit en PEM pour que Mono
// lui fasse confiance) et un autre, à qui personne ne fait confiance, pour les tunnels.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var arguments = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) { arguments[args[i].TrimStart('-')] = args[i + 1]; }
string? Argument(string nom) => arguments.TryGetValue(nom, out var v) ? v : null;

using var graine = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "graine.json")));
var organisation = graine.RootElement.GetProperty("organisation").GetString()!;
var comptes = graine.RootElement.GetProperty("comptes").EnumerateArray()
    .Select(c => new Compte(c.GetProperty("email").GetString()!, c.GetProperty("studio").GetBoolean(), c.GetProperty("exploitant").GetBoolean()))
    .ToList();
var parc = graine.RootElement.GetProperty("ecrins").EnumerateArray()
    .Select(e => new Ecrin(e.GetProperty("id").GetString()!, e.GetProperty("nom").GetString()!, e.GetProperty("serie").GetString()!,
        e.GetProperty("version").GetString()!) { Statut = e.GetProperty("statut").GetString()! })
    .ToList();
var sessions = new ConcurrentDictionary<string, string>();          // jeton → email
var tunnels = new ConcurrentDictionary<string, string>();           // jeton de tunnel → série

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k =>
{
    if (Argument("http") is { } http) { k.Listen(IPAddress.Loopback, int.Parse(http)); }
    if (Argument("https") is { } https)
    {
        var cloud = Certificat("pro.boitier.example", "auth.boitier.example", "www.boitier.example", "boitier.example", "www.studio-updates.example");
        var tunnel = Certificat("*.box.boitier.example");
        if (Argument("pem") is { } pem) { File.WriteAllText(pem, cloud.ExportCertificatePem()); }
        k.Listen(IPAddress.Loopback, int.Parse(https), l => l.UseHttps(o => o.ServerCertificateSelector = (_, nom) =>
            nom is not null && nom.EndsWith(".box.boitier.example", StringComparison.OrdinalIgnoreCase) ? tunnel : cloud));
    }
});
var app = builder.Build();
app.Use(async (c, suite) =>
{
    Console.WriteLine($"{c.Request.Method} {c.Request.Scheme}://{c.Request.Host}{c.Request.Path}{c.Request.QueryString}");
    await suite();
});

Compte? Qui(HttpContext c)
{
    var entete = c.Request.Headers.Authorization.ToString();
    var jeton = c.Request.Cookies["jeton"] ?? (entete.StartsWith("Bearer ") ? entete[7..] : null);
    return jeton is not null && sessions.TryGetValue(jeton, out var email) ? comptes.FirstOrDefault(k => k.Email == email) : null;
}
string Studio(HttpContext c) => c.Request.IsHttps ? "https://pro.boitier.example/studio" : "/studio";
IResult Api(HttpContext c, Func<Compte, bool> role, Func<Compte, IResult> faire)
    => Qui(c) is not { } k ? Results.StatusCode(401) : !role(k) ? Results.StatusCode(403) : faire(k);
IResult Page(HttpContext c, Func<Compte, bool> role, Func<Compte, IResult> faire)
    => Qui(c) is not { } k ? Results.Redirect(c.Request.IsHttps ? "https://auth.boitier.example/connexion" : "/connexion")
        : !role(k) ? Html("Accès refusé", "<p>Ce compte n'a pas accès à cette page.</p>", 403) : faire(k);

app.MapGet("/connexion", (HttpContext c, string? compte) =>
{
    if (compte is null || comptes.FirstOrDefault(k => k.Email == compte) is not { } k)
        return Html("Connexion", "<h1>Connexion</h1><ul>" + string.Concat(comptes.Select(k =>
            $"<li><a href=\"/connexion?compte={k.Email}\">{k.Email}</a></li>")) + "</ul>");
    var jeton = Aleatoire();
    sessions[jeton] = k.Email;
    c.Response.Cookies.Append("jeton", jeton, new() { Path = "/", HttpOnly = true, Secure = c.Request.IsHttps, Domain = c.Request.IsHttps ? ".boitier.example" : null });
    return Results.Redirect(Studio(c));
});

app.MapGet("/deconnexion", (HttpContext c, string? app) =>
{
    if (c.Request.Cookies["jeton"] is { } jeton) { sessions.TryRemove(jeton, out _); }
    c.Response.Cookies.Delete("jeton", new() { Path = "/", Domain = c.Request.IsHttps ? ".boitier.example" : null });
    return app == "studio" ? Results.Redirect("dallezo://deconnecte")
        : Html("Déconnecté", $"<p>Vous êtes déconnecté.</p><a href=\"{Studio(c)}\">Se reconnecter</a>");
});

app.MapGet("/api/moi", (HttpContext c) => Api(c, _ => true, k => Results.Json(new { email = k.Email, studio = k.Studio, exploitant = k.Exploitant })));

app.MapGet("/studio", (HttpContext c) => Page(c, _ => true, k => !k.Studio && !k.Exploitant
    ? Html("Mes Écrins", $"<h1>Mes Écrins</h1><p>{k.Email} : ce compte n'a accès à aucun Écrin.</p><a href=\"/deconnexion\">Se déconnecter</a>")
    : Html("Mes Écrins", $"<h1>Mes Écrins — {organisation}</h1><p>{k.Email}</p><ul>"
    + string.Concat(parc.ToList().Select(e => $"<li><a href=\"/studio/site/{e.Id}/configurer?serie={e.Serie}\">{e.Nom}</a> {e.Serie} v{e.Version} ({e.Statut})</li>"))
    + "</ul><section id=\"notices\"><h2>Notices</h2><a href=\"/studio/notices/guide-installation.pdf\">Guide d'installation (PDF)</a></section>"
    + "<p><a href=\"https://fournisseur.example/ecrin\">Le site du fournisseur</a> · <a href=\"/deconnexion\">Se déconnecter</a></p>"
    + "<script>window.DalleZo = { reseau: function (boxes) { document.title = boxes.length + ' sur ce réseau'; } };</script>")));

app.MapGet("/studio/notices/{nom}", (HttpContext c, string nom) => Page(c, k => k.Studio || k.Exploitant, k =>
    Results.File(Pdf($"Notice {nom} pour {k.Email}"), "application/pdf", nom)));

app.MapGet("/studio/jeton-local", (HttpContext c) => Api(c, k => k.Studio, k =>
    Results.Json(new { jeton = Aleatoire(), expire = DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds(), organisation })));

app.MapGet("/studio/api/parc", (HttpContext c) => Api(c, k => k.Studio || k.Exploitant, k => Results.Json(new
{
    ecrins = parc.ToList().Select(e => new { id = e.Id, nom = e.Nom, serie = e.Serie, version = e.Version }),
    organisation,
    compte = k.Email,
})));

app.MapGet("/studio/site/{id}/configurer", (HttpContext c, string id) => Page(c, k => k.Studio, k =>
{
    if (Trouver(id) is not { } e) { return Html("Introuvable", "<p>Cet Écrin n'est pas dans votre parc.</p>", 404); }
    var jeton = Aleatoire();
    tunnels[jeton] = e.Serie;
    return Results.Redirect($"https://b-{e.Serie.ToLowerInvariant()}.box.boitier.example/studio/session?jeton={jeton}");
}));

// Un tunnel : la page de l'Écrin dont la série est dans le nom d'hôte, avec un jeton donné par configurer.
app.MapGet("/studio/session", (HttpContext c, string? jeton) =>
    jeton is not null && tunnels.TryGetValue(jeton, out var serie)
    && c.Request.Host.Host.StartsWith("b-" + serie, StringComparison.OrdinalIgnoreCase)
        ? Html($"Écrin {serie}", $"<h1>Écrin {serie}</h1><p>Configuration par le tunnel.</p>")
        : Html("Session refusée", "<p>Jeton absent ou inconnu.</p>", 401));

app.MapGet("/studio/maj/windows.json", () =>
    Argument("installateur") is { } f && Argument("version") is { } v
        ? Results.Json(new
        {
            version = v,
            url = "https://www.boitier.example/studio/maj/" + Path.GetFileName(f),
            sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(f))),
            notes = $"Écrin Studio {v}.",
        })
        : Results.NotFound());

app.MapGet("/studio/maj/{nom}", (string nom) =>
    Argument("installateur") is { } f && Path.GetFileName(f) == nom ? Results.File(Path.GetFullPath(f), "application/octet-stream", nom) : Results.NotFound());

// L'exploitant : la console, le registre de l'atelier, la fabrication, les fiches d'étiquette et le livret.
bool Exploitant(Compte k) => k.Exploitant;
Ecrin? Trouver(string id) => parc.ToList().FirstOrDefault(e => e.Id == id);
string NouveauCode(Ecrin e)
{
    var code = string.Join("-", Enumerable.Range(0, 3).Select(_ => Convert.ToHexString(RandomNumberGenerator.GetBytes(2))));
    e.Empreinte = Empreinte(code);
    return code;
}
bool CodeValable(Ecrin e, string? code) => code is not null && e.Empreinte == Empreinte(code);
IResult Fiche(HttpContext c, Ecrin e, string code) => Html($"Étiquette {e.Serie}",
    $"<h1>Étiquette de l'Écrin {e.Serie}</h1><p class=\"etiquette\">{e.Nom} — série {e.Serie} — code {code}</p>"
    + $"<form method=\"post\" action=\"{c.Request.Scheme}://{c.Request.Host}/admin/box/{e.Id}/livret\"><input type=\"hidden\" name=\"code\" value=\"{code}\">"
    + "<button>Télécharger le livret (PDF)</button></form>");

app.MapGet("/admin", (HttpContext c) => Page(c, Exploitant, k => Html("Console d'exploitation",
    "<h1>Console d'exploitation</h1><ul>" + string.Concat(parc.ToList().Select(e =>
        $"<li><a href=\"/admin/box/{e.Id}\">{e.Serie}</a> {e.Nom} ({e.Statut})</li>")) + "</ul>")));

app.MapGet("/admin/api/parc", (HttpContext c) => Api(c, Exploitant, k =>
    Results.Json(new { ecrins = parc.ToList().Select(e => new { id = e.Id, serie = e.Serie, statut = e.Statut }) })));

app.MapPost("/admin/api/fabriquer", (HttpContext c, Fabrique f) => Api(c, Exploitant, k =>
{
    if (string.IsNullOrWhiteSpace(f.Identifiant)) { return Results.BadRequest(); }
    var serie = "NVX-" + DateTime.UtcNow.ToString("yyMM") + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(1));
    var e = new Ecrin(Guid.NewGuid().ToString(), "Écrin " + serie, serie, "2.3.0") { Statut = "en_stock", SiteId = Guid.NewGuid().ToString() };
    var code = NouveauCode(e);
    lock (parc) { parc.Add(e); }
    Console.WriteLine($"fabriqué : {serie} pour {f.Identifiant}");
    return Results.Json(new { serie, jeton = Aleatoire(), code, site_id = e.SiteId, nom = e.Nom });
}));

app.MapGet("/admin/etiquette/{site}", (HttpContext c, string site, string? code) => Page(c, Exploitant, k =>
    parc.ToList().FirstOrDefault(e => e.SiteId == site) is { } e && CodeValable(e, code)
        ? Fiche(c, e, code!) : Html("Code refusé", "<p>Ce code d'étiquette ne vaut plus.</p>", 403)));

app.MapGet("/admin/box/{id}", (HttpContext c, string id) => Page(c, Exploitant, k => Trouver(id) is not { } e
    ? Html("Introuvable", "<p>Pas d'Écrin sous cet identifiant.</p>", 404)
    : Html($"Fiche console {e.Serie}", $"<h1>Écrin {e.Serie}</h1><p>{e.Nom} — {e.Statut}</p>"
        + $"<form method=\"post\" action=\"/admin/box/{e.Id}/nouveau-code\"><button>Nouvelle étiquette (nouveau code)</button></form>")));

app.MapPost("/admin/box/{id}/nouveau-code", (HttpContext c, string id) => Page(c, Exploitant, k =>
{
    if (Trouver(id) is not { } e) { return Results.NotFound(); }
    e.SiteId ??= Guid.NewGuid().ToString();
    return Fiche(c, e, NouveauCode(e));
}));

app.MapPost("/admin/box/{id}/livret", (HttpContext c, string id, [Microsoft.AspNetCore.Mvc.FromForm] string? code) => Api(c, Exploitant, k =>
    Trouver(id) is { } e && CodeValable(e, code)
        ? Results.File(Pdf($"Livret de l'Ecrin {e.Serie} - code {code}"), "application/pdf", $"livret-{e.Serie}.pdf")
        : Results.StatusCode(403))).DisableAntiforgery();

app.Run();

static string Aleatoire() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

static string Empreinte(string code) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(code)));

static IResult Html(string titre, string corps, int statut = 200) => Results.Content(
    $"<!doctype html><html lang=\"fr\"><head><meta charset=\"utf-8\"><title>{titre}</title></head><body>{corps}</body></html>",
    "text/html; charset=utf-8", statusCode: statut);

// Un PDF d'une page qui porte le texte donné.
static byte[] Pdf(string texte)
{
    var flux = $"BT /F1 14 Tf 60 760 Td ({texte.Replace("(", "").Replace(")", "")}) Tj ET";
    string[] objets =
    [
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
        $"<< /Length {flux.Length} >>\nstream\n{flux}\nendstream",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
    ];
    var s = new System.Text.StringBuilder("%PDF-1.4\n");
    var positions = new List<int>();
    for (var i = 0; i < objets.Length; i++) { positions.Add(s.Length); s.Append($"{i + 1} 0 obj\n{objets[i]}\nendobj\n"); }
    var xref = s.Length;
    s.Append($"xref\n0 {objets.Length + 1}\n0000000000 65535 f \n");
    foreach (var p in positions) { s.Append($"{p:D10} 00000 n \n"); }
    s.Append($"trailer\n<< /Size {objets.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    return System.Text.Encoding.Latin1.GetBytes(s.ToString());
}

static X509Certificate2 Certificat(params string[] noms)
{
    using var cle = RSA.Create(2048);
    // Un sujet neuf à chaque démarrage : Mono cherche l'émetteur par son sujet, et un certificat
    // d'un démarrage précédent, gardé dans son magasin, le tromperait.
    var demande = new CertificateRequest($"CN={noms[0]}, OU=remplacant {Guid.NewGuid():N}", cle, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    foreach (var n in noms) { san.AddDnsName(n); }
    demande.CertificateExtensions.Add(san.Build());
    demande.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    using var fait = demande.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(fait.Export(X509ContentType.Pfx), null);
}

record Compte(string Email, bool Studio, bool Exploitant);

record Ecrin(string Id, string Nom, string Serie, string Version)
{
    public string Statut { get; set; } = "";
    public string? SiteId { get; set; }
    /// <summary>L'empreinte SHA-256 du code d'étiquette : le code lui-même n'est pas gardé.</summary>
    public string? Empreinte { get; set; }
}

record Fabrique(string? Identifiant);

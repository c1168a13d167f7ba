// Remplaçant d'un mini-PC NORVENIX sous Écrin (un appareil, qui ne peut pas être ici) : il répond
// en mDNS sur son adresse (PTR _norvenix-box._tcp.local, SRV de son instance, A de son hôte) et
// sert sa petite API HTTP : /api/decouverte, /api/atelier/enregistrer, /studio/session. État en
// mémoire.
//
//   Box --adresse 10.77.0.2 [--port 8000] [--nom N] [--version V] [--empreinte E] [--serie S]
//
// Une série vide : une box neuve, pas encore enregistrée.
using System.Net;
using System.Net.Sockets;
using System.Text;

var arguments = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) { arguments[args[i].TrimStart('-')] = args[i + 1]; }
string Argument(string nom, string parDefaut) => arguments.TryGetValue(nom, out var v) ? v : parDefaut;

var adresse = IPAddress.Parse(Argument("adresse", "127.0.0.1"));
var port = int.Parse(Argument("port", "8000"));
var empreinte = Argument("empreinte", Convert.ToHexStringLower(Guid.NewGuid().ToByteArray()[..4]));
var etat = new Etat
{
    Serie = Argument("serie", ""),
    Nom = Argument("nom", ""),
    Version = Argument("version", "2.3.0"),
};
etat.Enregistree = etat.Serie.Length > 0;
const string Service = "_norvenix-box._tcp.local";
var instance = $"ecrin-{empreinte}.{Service}";
var hote = $"ecrin-{empreinte}.local";

_ = Task.Run(RepondreMdns);

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(adresse, port));
var app = builder.Build();

app.MapGet("/api/decouverte", () => Results.Json(new
{
    produit = "norvenix-box", serie = etat.Serie, nom = etat.Nom, version = etat.Version, empreinte, enregistree = etat.Enregistree,
}));

app.MapPost("/api/atelier/enregistrer", (Enregistrement e) =>
{
    lock (etat)
    {
        if (etat.Enregistree || string.IsNullOrEmpty(e.Serie) || string.IsNullOrEmpty(e.Jeton)) { return Results.Conflict(new { erreur = "déjà enregistrée" }); }
        (etat.Serie, etat.Nom, etat.Jeton, etat.Centre, etat.Enregistree) = (e.Serie, e.Installation ?? e.Serie, e.Jeton, e.Centre ?? "", true);
        Console.WriteLine($"enregistrée : {etat.Serie} ({etat.Nom}) auprès de {etat.Centre}");
        return Results.Json(new { ok = true });
    }
});

app.MapGet("/studio/session", (string? jeton) => string.IsNullOrEmpty(jeton)
    ? Results.Content("<!doctype html><title>Session refusée</title><p>Jeton absent.</p>", "text/html; charset=utf-8", statusCode: 401)
    : Results.Content($"<!doctype html><html lang=\"fr\"><head><meta charset=\"utf-8\"><title>Écrin {etat.Nom}</title></head>"
        + $"<body><h1>Écrin {etat.Nom}</h1><p>Série {etat.Serie}, version {etat.Version}, sur ce réseau ({adresse}).</p></body></html>",
        "text/html; charset=utf-8"));

app.Run();

// Les questions reçues sur 224.0.0.251:5353 ; la réponse part droit à l'adresse et au port de la question.
async Task RepondreMdns()
{
    using var ecoute = new UdpClient();
    ecoute.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
    ecoute.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
    ecoute.JoinMulticastGroup(IPAddress.Parse("224.0.0.251"), adresse);
    using var envoi = new UdpClient(new IPEndPoint(adresse, 0));
    while (true)
    {
        var recu = await ecoute.ReceiveAsync();
        var p = recu.Buffer;
        if (p.Length < 12 || (p[2] & 0x80) != 0) { continue; }
        var reponses = new List<byte[]>();
        var pos = 12;
        try
        {
            for (var q = 0; q < (p[4] << 8 | p[5]); q++)
            {
                var nom = LireNom(p, ref pos);
                var type = p[pos] << 8 | p[pos + 1];
                pos += 4;
                if (type == 12 && Egal(nom, Service)) { reponses.Add(Enregistrement(Service, 12, Nom(instance))); }
                if (type == 33 && Egal(nom, instance)) { reponses.Add(Enregistrement(instance, 33, [0, 0, 0, 0, (byte)(port >> 8), (byte)port, .. Nom(hote)])); }
                if (type == 1 && Egal(nom, hote)) { reponses.Add(Enregistrement(hote, 1, adresse.GetAddressBytes())); }
            }
        }
        catch (IndexOutOfRangeException) { continue; }
        if (reponses.Count == 0) { continue; }
        byte[] paquet = [p[0], p[1], 0x84, 0, 0, 0, 0, (byte)reponses.Count, 0, 0, 0, 0, .. reponses.SelectMany(r => r)];
        await envoi.SendAsync(paquet, recu.RemoteEndPoint);
    }
}

static bool Egal(string a, string b) => string.Equals(a.TrimEnd('.'), b, StringComparison.OrdinalIgnoreCase);

static string LireNom(byte[] p, ref int pos)
{
    var etiquettes = new List<string>();
    while (p[pos] != 0) { etiquettes.Add(Encoding.UTF8.GetString(p, pos + 1, p[pos])); pos += 1 + p[pos]; }
    pos++;
    return string.Join('.', etiquettes);
}

static byte[] Nom(string nom) => [.. nom.Split('.').SelectMany(e => (byte[])[(byte)Encoding.UTF8.GetByteCount(e), .. Encoding.UTF8.GetBytes(e)]), 0];

// Nom, type, classe IN (cache-flush), ttl 120 s, longueur et données.
static byte[] Enregistrement(string nom, int type, byte[] donnees)
    => [.. Nom(nom), 0, (byte)type, 0x80, 1, 0, 0, 0, 120, (byte)(donnees.Length >> 8), (byte)donnees.Length, .. donnees];

class Etat
{
    public string Serie { get; set; } = "";
    public string Nom { get; set; } = "";
    public string Version { get; set; } = "";
    public string Jeton { get; set; } = "";
    public string Centre { get; set; } = "";
    public bool Enregistree { get; set; }
}

record Enregistrement(string? Serie, string? Jeton, string? Centre, string? Installation);

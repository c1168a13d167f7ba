namespace DalleZo;

/// <summary>Chercheur réseau : trouve les box Écrin sur le réseau local et leur série.</summary>
/// <remarks>
/// Pourquoi il existe : l’adresse IP de la box peut changer (DHCP). On ne peut donc pas
/// se fonder sur une adresse saisie à la main. On découvre par série, l’identifiant
/// unique qui ne bouge pas.
///
/// Sur chaque interface locale, une requête mDNS PTR <c>_norvenix-box._tcp.local</c> est
/// envoyée. Elle est relancée pour les instances annoncées sans SRV et pour les hôtes
/// annoncés sans adresse. Chaque <c>(adresse, port)</c> obtenu est identifié par
/// <c>GET /api/decouverte</c>. Une box restée silencieuse 75 secondes sort de la liste.
/// </remarks>
public sealed class Chercheur : IDisposable
{
    private readonly HttpClient http;
    private readonly Func<IReadOnlyList<System.Net.IPAddress>> interfaces;
    private readonly Action<string>? journal;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string,
        (BoxTrouvee Box, DateTime Vue)> boxes = new();
    private CancellationTokenSource? arret;
    /// <summary>Déclenché quand la liste des box trouvées change.</summary>
    public event Action? Change;

    public Chercheur(Action<string>? journal = null,
        Func<IReadOnlyList<System.Net.IPAddress>>? interfaces = null)
    {
        this.journal = journal;
        this.interfaces = interfaces ?? AdressesLocales;
        http = new HttpClient(new HttpClientHandler { UseCookies = false,
            AllowAutoRedirect = false, UseProxy = false })
        { Timeout = TimeSpan.FromSeconds(3) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DalleZo/" + VersionApp.Numero + " (Windows)");
    }

    /// <summary>Les box vues récemment, triées par nom.</summary>
    public IReadOnlyList<BoxTrouvee> Boxes => boxes.Values.Select(v => v.Box)
        .OrderBy(b => b.Nom, StringComparer.CurrentCulture).ToList();

    /// <summary>Vrai tant que le chercheur interroge le réseau.</summary>
    public bool Actif => arret != null;

    public void Demarrer()
    {
        Arreter();
        boxes.Clear();
        Change?.Invoke();
        arret = new CancellationTokenSource();
        _ = Boucle(arret.Token);
    }

    public void Arreter()
    {
        try { arret?.Cancel(); } catch (ObjectDisposedException) { }
        arret?.Dispose();
        arret = null;
    }

    /// <summary>La box du réseau portant cette série, ou null.</summary>
    public BoxTrouvee? BoxLocale(string? serie)
    {
        var cle = Regles.SerieNormalisee(serie);
        return cle.Length == 0
            ? null
            : Boxes.FirstOrDefault(b => Regles.SerieNormalisee(b.Serie) == cle);
    }

    /// <summary>La box Écrin trouvée sous cette clé, ou null.</summary>
    public BoxTrouvee? ParCle(string cle) => boxes.TryGetValue(cle, out var v) ? v.Box : null;

    private async Task Boucle(CancellationToken fin)
    {
        var attentes = new[] { 0, 1500, 2500 };
        const int attenteStable = 20000;
        var tour = 0;
        while (!fin.IsCancellationRequested)
        {
            try
            {
                var trouvees = await Interroger(interfaces(), fin).ConfigureAwait(false);
                var maintenant = DateTime.UtcNow;
                foreach (var (hote, port) in trouvees)
                {
                    var cle = $"{hote}:{port}";
                    if (boxes.TryGetValue(cle, out var deja)) boxes[cle] = (deja.Box, maintenant);
                    _ = Identifier(hote.ToString(), port, maintenant, fin);
                }
                // Une box disparue (panne, bail expiré) sort de la liste après 75 secondes de silence.
                var disparues = boxes.Where(kv => maintenant - kv.Value.Vue
                    > TimeSpan.FromSeconds(75)).Select(kv => kv.Key).ToList();
                foreach (var k in disparues) boxes.TryRemove(k, out _);
                if (disparues.Count > 0) Change?.Invoke();
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { journal?.Invoke("recherche réseau : " + e.GetType().Name); }
            var delai = tour + 1 < attentes.Length ? attentes[tour + 1] : attenteStable;
            tour++;
            try { await Task.Delay(delai, fin).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Interroge /api/decouverte ; une box détectée entre au catalogue.</summary>
    private async Task Identifier(string hote, int port, DateTime vueLe,
        CancellationToken fin)
    {
        try
        {
            using var rep = await http.GetAsync($"http://{hote}:{port}/api/decouverte", fin)
                .ConfigureAwait(false);
            if (!rep.IsSuccessStatusCode) return;
            var corps = await rep.Content.ReadAsStringAsync(fin).ConfigureAwait(false);
            var box = corps.Length > MaxDecouverte
                ? null
                : Lectures.LireDecouverte(corps, hote, port);
            if (box == null) return; // pas une box Écrin : son port appartient à autre chose
            var cle = box.Cle;
            var nouvelle = !boxes.TryGetValue(cle, out var existante) || existante.Box != box;
            boxes[cle] = (box, vueLe);
            if (nouvelle) Change?.Invoke();
        }
        catch (OperationCanceledException) { } // arrêt du chercheur ou délai dépassé
        catch (HttpRequestException) { } // la box ne répond pas : le prochain tour réessaiera
    }

    private const int MaxDecouverte = 65536;

    /// <summary>Interroge le mDNS sur chaque interface locale et retourne les adresses et ports des box Écrin trouvées.</summary>
    /// <remarks>
    /// Par interface : une requête PTR <c>_norvenix-box._tcp.local</c>, relancée sur les
    /// instances sans SRV puis sur les hôtes annoncés sans adresse. Seules les adresses
    /// acceptées par <paramref name="accepter"/> (par défaut, IPv4 privée) sont retenues.
    /// </remarks>
    public static async Task<List<(System.Net.IPAddress hote, int port)>> Interroger(
        IReadOnlyList<System.Net.IPAddress> locales, CancellationToken fin, int attenteMs = 1200,
        Func<System.Net.IPAddress, bool>? accepter = null)
    {
        accepter ??= (System.Net.IPAddress a) => Regles.EstIPv4Privee(a.ToString());
        return (await Task.WhenAll(locales.Select(l => InterrogerUne(l, fin, attenteMs, accepter))
            .ToList()).ConfigureAwait(false)).SelectMany(r => r).Distinct().ToList();
    }

    /// <summary>Requêtes mDNS sur une interface locale.</summary>
    private static async Task<List<(System.Net.IPAddress hote, int port)>> InterrogerUne(
        System.Net.IPAddress locale, CancellationToken fin, int attenteMs,
        Func<System.Net.IPAddress, bool> accepter)
    {
        var lus = new List<EnregistrementDns>(); // lus sur cette interface
        try
        {
            using var udp = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(locale, 0));
            // MulticastInterface prend l’IPv4 au format octets (4 octets big-endian) :
            // liaison par interface (pas par index variable entre les OS).
            udp.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IP,
                System.Net.Sockets.SocketOptionName.MulticastInterface,
                locale.GetAddressBytes());
            udp.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IP,
                System.Net.Sockets.SocketOptionName.MulticastTimeToLive, 255);
            var id = (ushort)Random.Shared.Next(1, 65535);
            var cibles = new List<(string Nom, TypeDns Type)>
                { (Mdns.Service, TypeDns.Ptr) };
            for (var passe = 0; passe < 3 && cibles.Count > 0; passe++)
            {
                var requete = Mdns.Requete(id, cibles);
                await udp.SendAsync(requete, Mdns.Groupe, fin).ConfigureAwait(false);
                await Recevoir(udp, id, lus, fin,
                    passe == 0 ? attenteMs : attenteMs * 2 / 3, accepter).ConfigureAwait(false);
                var r = Mdns.Resoudre(lus, Mdns.Service);
                cibles = r.InstancesSansSrv.Select(n => (n, TypeDns.Srv))
                    .Concat(r.HotesSansAdresse.Select(n => (n, TypeDns.A))).Take(16).ToList();
            }
        }
        catch (System.Net.Sockets.SocketException) { return new(); }
        catch (ArgumentException) { return new(); } // interface hors de portée du multicast
        return Mdns.Resoudre(lus, Mdns.Service).Trouvees
            .Where(t => accepter(t.Ip)).Select(t => (t.Ip, t.Port)).ToList();
    }

    private static async Task Recevoir(System.Net.Sockets.UdpClient udp, ushort id,
        List<EnregistrementDns> lus, CancellationToken fin, int attenteMs,
        Func<System.Net.IPAddress, bool> accepter)
    {
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(fin);
        delai.CancelAfter(attenteMs);
        while (true)
        {
            System.Net.Sockets.UdpReceiveResult recu;
            try { recu = await udp.ReceiveAsync(delai.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!fin.IsCancellationRequested) { return; }
            catch (System.Net.Sockets.SocketException) { return; }
            var rep = Mdns.Lire(recu.Buffer);
            if (rep == null || (rep.Id != id && rep.Id != 0)) continue;
            if (!accepter(recu.RemoteEndPoint.Address)) continue; // source hors portée privée : paquet ignoré
            lus.AddRange(rep.Enregistrements);
        }
    }

    /// <summary>Adresses IPv4 utilisables du poste : interfaces actives, multicast, hors loopback, tunnel et lien-local.</summary>
    public static IReadOnlyList<System.Net.IPAddress> AdressesLocales()
    {
        var res = new List<System.Net.IPAddress>();
        try
        {
            foreach (var n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                    || !n.SupportsMulticast
                    || n.NetworkInterfaceType
                       is System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                       or System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
                foreach (var a in n.GetIPProperties().UnicastAddresses)
                {
                    if (a.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    var o = a.Address.GetAddressBytes();
                    if (o[0] == 169 && o[1] == 254) continue; // lien-local : jamais une box du réseau
                    res.Add(a.Address);
                }
            }
        }
        catch (System.Net.NetworkInformation.NetworkInformationException) { }
        return res;
    }

    public void Dispose() { Arreter(); http.Dispose(); }
}

using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DalleZo;

// Découverte des boxes sur le réseau local, pour qu'une IP qui change ne fasse plus gagner un studio des minutes à la trouver à la main.
//
// Une box s'annonce en mDNS sous le service « _norvenix-box._tcp.local » : son PTR pointe vers une instance porteuse d'un SRV (son port) et d'un A (son IP).
//
// Le paquet se lit ici de bout en bout.
//
// Le format tient en quelques lignes.
//
// En-tête de 12 octets : identifiant, drapeaux et quatre compteurs.
//
// Drapeaux d'une réponse : QR (0x8000) et TC (0x0200).
//
// Noms : étiquettes de 63 octets maxi ; un octet de poids fort à 11 (0xC0) pointe vers un nom déjà écrit.
//
// Enregistrements : nom, type, classe, ttl sur 4 octets, longueur des données, puis les données.
//
// Question émise : nom, type et classe (IN = 1).
//
// La lecture se limite aux trois types consommés : PTR, SRV (7 octets minimum) et A (4 octets) ; toute autre RR est ignorée par longueur.
public static class Mdns
{
    // Adresse et port du protocole mDNS, fixés par le RFC 6762.
    public static readonly IPEndPoint Groupe = new(IPAddress.Parse("224.0.0.251"), 5353);

    // Le service des boxes, celui de l'annonce côté studio.
    public const string Service = "_norvenix-box._tcp.local";

    // Classe unique du protocole : « IN », l'internet.
    private const int Classe = 1;

    // Un nom se compare sans point final et sans tenir compte de la casse.
    public static string NomNormalise(string nom)
    {
        return nom.TrimEnd('.').ToLowerInvariant();
    }

    // Le paquet d'une question mDNS, au format décrit au commentaire du fichier.
    //
    // Seize questions au plus dans un paquet.
    public static byte[] Requete(ushort id, IEnumerable<(string Nom, TypeDns Type)> questions)
    {
        var liste = questions.ToList();
        // A packet carries at least one question and at most sixteen; an empty or larger list is
        // rejected before anything is written.
        if (liste.Count is > 16 or 0)
            throw new ArgumentException("1 à 16 questions");
        var paquet = new List<byte>(64);
        // Writes a value as two big-endian bytes and keeps only its low 16 bits, so an id or count
        // above 65535 would wrap silently.
        void Mot(int v) { paquet.Add((byte)(v >> 8)); paquet.Add((byte)v); }
        Mot(id);                      // identifiant
        Mot(0);                       // drapeaux : requête standard
        Mot(liste.Count);             // QDCOUNT
        Mot(0);                       // ANCOUNT
        Mot(0);                       // NSCOUNT
        Mot(0);                       // ARCOUNT
        foreach (var (nom, type) in liste)
        {
            var total = 0;
            // The trailing dot is dropped first, so "a.local." and "a.local" encode the same. An
            // empty label, as in "a..b" or an empty name, fails the check below.
            foreach (var etiquette in nom.TrimEnd('.').Split('.'))
            {
                var octets = Encoding.UTF8.GetBytes(etiquette);
                if (octets.Length is > 63 or 0)
                    throw new ArgumentException("étiquette DNS invalide : " + etiquette);
                total += octets.Length + 1;
                // Each label costs its bytes plus one length byte. With the final zero byte, a
                // name is capped at 255 octets. For example, "_norvenix-box._tcp.local" totals
                // 11+5+6=22, plus 1 gives 23.
                if (total > 254) throw new ArgumentException("nom DNS trop long");
                paquet.Add((byte)octets.Length);
                paquet.AddRange(octets);
            }
            paquet.Add(0);            // fin du nom
            Mot((ushort)type);
            Mot(Classe);
        }
        return paquet.ToArray();
    }

    // Ce dont l'exploration se sert d'une réponse : son code retour et les seuls enregistrements lus.
    public static ReponseDns? Lire(ReadOnlySpan<byte> p)
    {
        // Un paquet tronqué ou malformé se lit comme nul.
        try
        {
            return LireOuLever(p);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static ReponseDns LireOuLever(ReadOnlySpan<byte> p)
    {
        if (p.Length < 12) throw new FormatException();
        var id = Mot16(p, 0);
        var drapeaux = Mot16(p, 2);
        // A packet without the QR bit is a query, possibly another studio's, and is rejected
        // whole.
        if ((drapeaux & 0x8000) == 0) throw new FormatException();   // ce n'est pas une réponse
        var tronque = (drapeaux & 0x0200) != 0;                      // TC : d'autres paquets suivront
        int nbQ = Mot16(p, 4), nbR = Mot16(p, 6), nbA = Mot16(p, 8), nbAd = Mot16(p, 10);
        int pos = 12;
        // Questions echoed in the response are skipped: the name, then 4 bytes for type and class.
        for (int i = 0; i < nbQ; i++) { LireNom(p, ref pos); Avancer(p, ref pos, 4); }
        var enr = new List<EnregistrementDns>();
        for (int i = 0; i < nbR + nbA + nbAd; i++)
        {
            var nom = LireNom(p, ref pos);
            Exiger(p, pos, 10);
            var type = Mot16(p, pos);
            // The cache-flush bit is masked off so that a flagged record still matches class IN.
            var classe = Mot16(p, pos + 2) & 0x7FFF;                 // bit de poids fort : cache-flush
            // The 32-bit TTL is rebuilt from two 16-bit halves, high half first.
            var ttl = (uint)(Mot16(p, pos + 4) << 16 | Mot16(p, pos + 6));
            var longueur = Mot16(p, pos + 8);
            pos += 10;
            Exiger(p, pos, longueur);
            // The record end is fixed from its declared length before any parsing. A target read
            // through compression, or an ignored type, cannot shift the next record, because pos
            // is reset to this value below.
            var suivant = pos + longueur;
            if (classe == Classe)
                switch ((TypeDns)type)
                {
                    case TypeDns.Ptr:
                        {
                            var cible = LireNom(p, ref pos);         // avance pos hors champ : sans importance, on ne lit plus rien ici
                            enr.Add(new EnregistrementDns(nom, TypeDns.Ptr, ttl, Cible: cible));
                            break;
                        }
                    case TypeDns.Srv:
                        // The SRV data holds priority (2 bytes), weight (2), port (2), then the
                        // target name. So 7 bytes is the least that holds a root target.
                        if (longueur >= 7)
                        {
                            var port = Mot16(p, pos + 4);
                            var posCible = pos + 6;
                            var cible = LireNom(p, ref posCible);
                            enr.Add(new EnregistrementDns(nom, TypeDns.Srv, ttl, Cible: cible, Port: port));
                        }
                        break;
                    case TypeDns.A:
                        if (longueur == 4)
                            enr.Add(new EnregistrementDns(nom, TypeDns.A, ttl, Adresse: new IPAddress(p.Slice(pos, 4).ToArray())));
                        break;
                }
            pos = suivant;
        }
        return new ReponseDns((ushort)id, tronque, enr);
    }

    // Nom de domaine d'un enregistrement, compression comprise ; pos avance juste après le nom dans la section.
    private static string LireNom(ReadOnlySpan<byte> p, ref int pos)
    {
        var etiquettes = new List<string>();
        // retour records where the section resumes after the first compression pointer; later
        // jumps must not change it.
        int at = pos, retour = -1, sauts = 0, lettres = 0;
        while (true)
        {
            Exiger(p, at, 1);
            var o = p[at];
            if (o == 0) { at += 1; break; }
            if ((o & 0xC0) == 0xC0)                                 // pointeur de compression
            {
                Exiger(p, at, 2);
                // Caps the number of jumps, so pointers that loop back make the packet invalid
                // instead of reading forever.
                if (++sauts > 128) throw new FormatException();      // pointeur en cycle
                var cible = ((o & 0x3F) << 8) | p[at + 1];
                if (retour < 0) retour = at + 2;
                // The 14-bit offset can point past the packet; such a pointer is rejected here
                // rather than at the next read.
                if (cible >= p.Length) throw new FormatException();
                at = cible;
                continue;
            }
            if ((o & 0xC0) != 0) throw new FormatException();        // étiquette réservée
            Exiger(p, at + 1, o);
            // Counts each label with its length byte. A name longer than 255 octets, even one
            // assembled through pointers, is refused.
            lettres += o + 1; if (lettres > 255) throw new FormatException();   // nom de 255 octets maxi
            etiquettes.Add(Encoding.UTF8.GetString(p.Slice(at + 1, o)));
            at += 1 + o;
        }
        pos = retour >= 0 ? retour : at;
        return string.Join('.', etiquettes);
    }

    private static int Mot16(ReadOnlySpan<byte> p, int i)
    {
        Exiger(p, i, 2);
        return (p[i] << 8) | p[i + 1];
    }
    private static void Avancer(ReadOnlySpan<byte> p, ref int pos, int n)
    {
        Exiger(p, pos, n);
        pos += n;
    }
    private static void Exiger(ReadOnlySpan<byte> p, int pos, int n)
    {
        if (pos < 0 || n < 0 || pos + n > p.Length) throw new FormatException();
    }

    // Les boxes annoncées par les enregistrements reçus.
    //
    // PTR pointe vers l'instance, SRV porte le port, A donne l'IP.
    //
    // Une instance sans SRV, ou dont la cible n'a pas de A, est rendue à part.
    public static ResolutionMdns Resoudre(IEnumerable<EnregistrementDns> tous, string service = Service)
    {
        var reponses = tous.ToList();
        var s = NomNormalise(service);
        // A PTR with TTL 0 announces a departure, so that instance is left out. Distinct keeps an
        // instance announced in several packets to one entry.
        var instances = reponses.Where(e => e.Type == TypeDns.Ptr && NomNormalise(e.Nom) == s && e.Cible is not null && e.Ttl != 0)                 // Ttl 0 : départ annoncé
            .Select(e => NomNormalise(e.Cible!)).Distinct().ToList();
        var srv = reponses.Where(e => e.Type == TypeDns.Srv && e.Cible is not null && e.Port > 0)
            .GroupBy(e => NomNormalise(e.Nom)).ToDictionary(g => g.Key, g => g.Last());
        var ips = reponses.Where(e => e.Type == TypeDns.A && e.Adresse is not null)
            .GroupBy(e => NomNormalise(e.Nom)).ToDictionary(g => g.Key, g => g.Select(e => e.Adresse!).ToList());
        var boxes = new List<(string, IPAddress, int)>();
        var sansSrv = new List<string>();       // instances annoncées sans SRV
        var sansAdresse = new List<string>();
        foreach (var instance in instances)
        {
            if (!srv.TryGetValue(instance, out var enregistrementSrv)) { sansSrv.Add(instance); continue; }
            var cible = NomNormalise(enregistrementSrv.Cible!);
            // A target is listed once, even if several instances point to it.
            if (!ips.TryGetValue(cible, out var adresses)) { if (!sansAdresse.Contains(cible)) sansAdresse.Add(cible); continue; }
            // A private IPv4 address is preferred when the box announces several; otherwise the
            // first one received is used.
            var ip = adresses.FirstOrDefault(a => Regles.EstIPv4Privee(a.ToString())) ?? adresses[0];
            boxes.Add((instance, ip, enregistrementSrv.Port));
        }
        return new ResolutionMdns(boxes, sansSrv, sansAdresse);
    }
}

/*
 * Checks that ClientCloud returns a status code instead of throwing, and that the trace hides the
 * token. It also checks that an mDNS answer decodes into a host, an address and a port through
 * Mdns.Lire and then Mdns.Resoudre.
 */
using System.Net;
using Xunit;

namespace DalleZo.Tests;

/// <summary>Le client du cloud et la lecture mDNS.</summary>
public class ReseauTests
{
    static ReseauTests() => Banc.Preparer();

    [Fact]
    public async Task LeClientRendLeStatutSansLever()
    {
        // The token source yields jeton=abc, and the trace must show only Bearer *** with no trace
        // of abc.
        using var cloud = new ClientCloud(_ => Task.FromResult("jeton=abc"));
        var refuse = await cloud.Get(Banc.RepondreUneFois(401, "connexion requise"), TimeSpan.FromSeconds(5));
        Assert.Equal(401, refuse.Statut);
        Assert.Equal("connexion requise", refuse.Texte);
        Assert.Equal(503, (await cloud.Get(Banc.RepondreUneFois(503, "panne"), TimeSpan.FromSeconds(5))).Statut);
        // A closed port gives status 0 rather than an exception.
        Assert.Equal(0, (await cloud.Get(new Uri($"http://localhost:{Banc.PortFerme}/api/moi"), TimeSpan.FromSeconds(5))).Statut);
        var trace = Banc.Lire(Trace.Chemin);
        Assert.Contains("Bearer ***", trace);
        Assert.DoesNotContain("abc", trace);
    }

    [Fact]
    public void UneReponseMdnsSeResoutEnAdresseEtPort()
    {
        // Réponse : PTR du service → instance, SRV de l'instance → hôte:8123, A de l'hôte (compressé).
        byte[] paquet =
        [
            0, 0, 0x84, 0, 0, 0, 0, 3, 0, 0, 0, 0,
            13, .. "_norvenix-box"u8, 4, .. "_tcp"u8, 5, .. "local"u8, 0, 0, 12, 0, 1, 0, 0, 0, 120, 0, 8,
            5, .. "salon"u8, 0xC0, 12,
            0xC0, 48, 0, 33, 0x80, 1, 0, 0, 0, 120, 0, 14, 0, 0, 0, 0, 0x1F, 0xBB, 5, .. "hote1"u8, 0xC0, 31,
            0xC0, 74, 0, 1, 0x80, 1, 0, 0, 0, 120, 0, 4, 192, 168, 1, 20,
        ];
        var reponse = Mdns.Lire(paquet);
        Assert.NotNull(reponse);
        // Resoudre links the records from service to instance to host, which yields a single
        // resolved triple.
        var r = Mdns.Resoudre(reponse!.Enregistrements);
        var (hote, ip, port) = Assert.Single(r.Trouvees);
        Assert.Equal("salon._norvenix-box._tcp.local", hote);
        Assert.Equal(IPAddress.Parse("192.168.1.20"), ip);
        Assert.Equal(8123, port);
    }
}

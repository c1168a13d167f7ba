/*
 * Checks two URL predicates in Regles against accepted and rejected addresses.
 * EstDeconnexionDuPortail spots the portal logout page, and EstEnvoiDuLivret spots a booklet
 * upload to the host taken from Regles.BaseCloud.
 */
using Xunit;

namespace DalleZo.Tests;

/// <summary>Les règles de navigation qui ont besoin des noms HTTPS du cloud.</summary>
public class ReglesTests
{
    static ReglesTests() => Banc.Preparer();

    /// <summary>
    /// A trailing slash and the retour=1 query are accepted. The app=studio query, another host,
    /// plain http and a lookalike host ending in another domain are all rejected.
    /// </summary>
    [Theory]
    [InlineData("https://pro.boitier.example/deconnexion", true)]
    [InlineData("https://pro.boitier.example/deconnexion/?retour=1", true)]
    [InlineData("https://pro.boitier.example/deconnexion?app=studio", false)]
    [InlineData("https://auth.boitier.example/deconnexion", false)]
    [InlineData("http://pro.boitier.example/deconnexion", false)]
    [InlineData("https://boitier.example.ailleurs.example/deconnexion", false)]
    public void LaDeconnexionDuPortail(string adresse, bool attendu)
        => Assert.Equal(attendu, Regles.EstDeconnexionDuPortail(new Uri(adresse)));

    [Fact]
    public void LEnvoiDuLivretNePartQuEnHttpsVersLeCloud()
    {
        // The host is derived from BaseCloud, so the test follows whatever cloud address is
        // configured.
        var hote = new Uri(Regles.BaseCloud).Authority;
        const string id = "8a91d4f0-2c6e-4b3a-b7d5-e0f1c2a39b84";
        Assert.True(Regles.EstEnvoiDuLivret(new Uri($"https://{hote}/admin/box/{id}/livret")));
        Assert.False(Regles.EstEnvoiDuLivret(new Uri($"http://{hote}/admin/box/{id}/livret")));
        // A query string, a path id that is not a GUID, or a foreign host each disqualifies the
        // upload.
        Assert.False(Regles.EstEnvoiDuLivret(new Uri($"https://{hote}/admin/box/{id}/livret?code=1")));
        Assert.False(Regles.EstEnvoiDuLivret(new Uri($"https://{hote}/admin/box/pas-un-guid/livret")));
        Assert.False(Regles.EstEnvoiDuLivret(new Uri($"https://ailleurs.example/admin/box/{id}/livret")));
    }
}

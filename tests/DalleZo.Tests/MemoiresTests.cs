/*
 * Checks two stores that the app keeps in a folder from Banc.Dossier. The Habilitation badge
 * reports Valide and exposes Jeton only until its expiry time, and Effacer clears it. MemoireParc
 * writes the fleet JSON with a timestamp, and a new instance on the same folder reads it back. A
 * damaged file reads as null.
 */
using Xunit;

namespace DalleZo.Tests;

/// <summary>Ce que le PC garde : le badge jusqu'à son échéance, le parc avec son heure.</summary>
public class MemoiresTests
{
    /// <summary>
    /// The static constructor runs Banc.Preparer once, before any test in this class uses the test
    /// bench.
    /// </summary>
    static MemoiresTests() => Banc.Preparer();

    [Fact]
    public void LeBadgeNeVautQueJusquASonEcheance()
    {
        var h = new Habilitation(Banc.Dossier());
        Assert.Null(h.Badge);
        // This is one minute before now, in Unix seconds, so the badge is already expired when it
        // is saved.
        var passe = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds();
        h.Enregistrer(new Badge("jeton-ancien", passe, "Atelier"));
        // An expired badge is still stored: Expire keeps its time, but Valide is false and Jeton
        // is withheld.
        Assert.False(h.Valide);
        Assert.Null(h.Jeton);
        Assert.Equal(passe, h.Expire!.Value.ToUnixTimeSeconds());
        h.Enregistrer(new Badge("jeton-neuf", DateTimeOffset.UtcNow.AddDays(3).ToUnixTimeSeconds(), "Atelier"));
        Assert.True(h.Valide);
        Assert.Equal("jeton-neuf", h.Jeton);
        h.Effacer();
        Assert.Null(h.Expire);
    }

    [Fact]
    public void LeParcGardeSeRelitAvecSonHeure()
    {
        var dossier = Banc.Dossier();
        var m = new MemoireParc(dossier);
        Assert.Null(m.Relire());
        var quand = new DateTimeOffset(2026, 12, 1, 9, 30, 0, TimeSpan.FromHours(1));
        m.Enregistrer("{\"ecrins\":[{\"id\":\"a1\",\"nom\":\"Salon\",\"serie\":\"NX-1\",\"version\":\"2.1\"}],\"organisation\":\"Orlane\",\"compte\":\"c@x\"}", quand);
        // The data is read through a second instance, so it can only have come from the file on
        // disk.
        var (parc, le) = new MemoireParc(dossier).Relire()!.Value;
        Assert.Equal(quand, le);
        Assert.Equal(new NorvenixParc("a1", "Salon", "NX-1", "2.1"), Assert.Single(parc.Ecrins));
        Assert.Equal("c@x", parc.Compte);
        // Corrupt JSON in parc.json makes Relire return null rather than throw.
        File.WriteAllText(Path.Combine(dossier, "parc.json"), "{abîmé");
        Assert.Null(m.Relire());
    }
}

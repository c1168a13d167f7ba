/*
 * Covers the update path. Empreinte hashes a file. Telecharger fetches the installer from a
 * one-shot local responder and keeps it only when its hash equals the manifest's Sha256; otherwise
 * it returns a reason instead. LireManifeste accepts only manifests whose URL, extension and
 * version meet the cloud rules, and Regles.PlusRecente orders versions.
 */
using System.Net.Http;
using Xunit;

namespace DalleZo.Tests;

/// <summary>La mise à jour : le manifeste lu, l'installateur téléchargé et vérifié.</summary>
public class MiseAJourTests
{
    static MiseAJourTests() => Banc.Preparer();

    [Fact]
    public async Task LInstallateurNeResteQueSiSonEmpreinteCorrespond()
    {
        var octets = "MZ installateur"u8.ToArray();
        var dossier = Banc.Dossier();
        var modele = Path.Combine(Banc.Dossier(), "modele.exe");
        File.WriteAllBytes(modele, octets);
        // The hash comes from a reference copy of the same bytes, kept in another folder, so the
        // first download must match it.
        var sha = MiseAJour.Empreinte(modele);
        using var http = new HttpClient();
        var bon = new Manifeste("9.9.9", Banc.RepondreUneFois(200, octets, "/maj/DalleZo.exe"), sha, "");
        var (installateur, _) = await MiseAJour.Telecharger(http, bon, dossier, null, CancellationToken.None);
        Assert.Equal(octets, File.ReadAllBytes(installateur!));
        // The second manifest keeps the old hash but serves different bytes, so the hash check
        // must reject it.
        var faux = bon with { Url = Banc.RepondreUneFois(200, "MZ autre chose"u8.ToArray(), "/maj/DalleZo.exe"), Version = "9.9.10" };
        var (aucun, motif) = await MiseAJour.Telecharger(http, faux, dossier, null, CancellationToken.None);
        Assert.Null(aucun);
        Assert.Contains("empreinte", motif);
        // Only the first installer remains, so the rejected download left no file behind in the
        // folder.
        Assert.Single(Directory.GetFiles(dossier));
    }

    [Fact]
    public void LeManifesteNeDesigneQuUnExeHttpsDuCloud()
    {
        // The digest is mixed-case hex, and the parsed manifest is expected to hold it in
        // lowercase.
        const string sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789ABCDEF";
        string Fiche(string url, string version = "2.0.1") => $"{{\"version\":\"{version}\",\"url\":\"{url}\",\"sha256\":\"{sha}\",\"notes\":\"n\"}}";
        // An uppercase .EXE extension under the cloud host is accepted.
        var m = Lectures.LireManifeste(Fiche("https://www.boitier.example/studio/maj/DalleZo-2.0.1.EXE"));
        Assert.Equal(sha.ToLowerInvariant(), m!.Sha256);
        // The cases rejected here are plain http, another subdomain, a foreign host, an .msi file
        // and a non-numeric version.
        Assert.Null(Lectures.LireManifeste(Fiche("http://www.boitier.example/a.exe")));
        Assert.Null(Lectures.LireManifeste(Fiche("https://b-x.box.boitier.example/a.exe")));
        Assert.Null(Lectures.LireManifeste(Fiche("https://ailleurs.example/a.exe")));
        Assert.Null(Lectures.LireManifeste(Fiche("https://www.boitier.example/a.msi")));
        Assert.Null(Lectures.LireManifeste(Fiche("https://www.boitier.example/a.exe", "2.0-beta")));
        // Versions compare by number at each part, so 10 beats 9, and 1.0 is not newer than 1.0.0.
        Assert.True(Regles.PlusRecente("1.0.10", "1.0.9"));
        Assert.False(Regles.PlusRecente("1.0", "1.0.0"));
    }
}

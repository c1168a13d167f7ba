namespace DalleZo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>Compte, Écrin de l'atelier, badge : lecture pure des réponses du cloud.</summary>
public static class Lectures
{
    private static JsonElement? Objet(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone is needed because the document is disposed on return; the root would otherwise
            // point into released memory.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    private static string Texte(JsonElement e, string nom) =>
        e.TryGetProperty(nom, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static bool Vrai(JsonElement e, string nom) =>
        e.TryGetProperty(nom, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>moi() : identifiant et rôles. null si la réponse n'est pas un objet.</summary>
    public static Moi? LireMoi(string json)
    {
        if (Objet(json) is not { } o) return null;
        return new Moi(Texte(o, "email"), Vrai(o, "studio"), Vrai(o, "exploitant"));
    }

    /// <summary>Une Écrin qui répond sur le réseau. null si l'intruse.</summary>
    public static BoxTrouvee? LireDecouverte(string json, string hote, int port)
    {
        // Any reply whose "produit" is not exactly "norvenix-box" is treated as another device and
        // ignored.
        if (Objet(json) is not { } o || Texte(o, "produit") != "norvenix-box") return null;
        var serie = Texte(o, "serie");
        var empreinte = Texte(o, "empreinte");
        var nom = Texte(o, "nom");
        // Without a name the host stands in, and without a fingerprint the serial does.
        return new BoxTrouvee(hote, port, nom.Length > 0 ? nom : hote, Texte(o, "version"),
            serie, empreinte.Length > 0 ? empreinte : serie, Vrai(o, "enregistree"));
    }

    /// <summary>GET /studio/api/parc : le parc du compte. null si la forme est autre.</summary>
    public static LectureParc? LireParc(string json)
    {
        if (Objet(json) is not { } o || !o.TryGetProperty("ecrins", out var liste)
            || liste.ValueKind != JsonValueKind.Array)
            return null;
        var nettes = new List<NorvenixParc>();
        foreach (var e in liste.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            var id = Texte(e, "id");
            var nom = Texte(e, "nom");
            // The presence test runs after Texte, so an "id" or "nom" that exists but is not a
            // string still keeps the entry, with an empty value.
            if (!e.TryGetProperty("id", out _) || !e.TryGetProperty("nom", out _)) continue;
            nettes.Add(new NorvenixParc(id, nom, Texte(e, "serie"), Texte(e, "version")));
        }
        return new LectureParc(nettes, Texte(o, "organisation"), Texte(o, "compte"));
    }

    /// <summary>
    /// GET /admin/api/parc : le registre de l'atelier, statut par série normalisée.
    /// null si la forme est autre, dictionnaire vide si l'atelier n'a pas d'Écrin.
    /// </summary>
    public static Dictionary<string, FicheRegistre>? LireParcAtelier(string json)
    {
        if (Objet(json) is not { } o || !o.TryGetProperty("ecrins", out var liste)
            || liste.ValueKind != JsonValueKind.Array)
            return null;
        var resultat = new Dictionary<string, FicheRegistre>();
        foreach (var e in liste.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            var id = Texte(e, "id");
            var serie = Texte(e, "serie");
            if (id.Length == 0 || serie.Length == 0) continue;
            // Keys are normalized serials, so two entries whose serials normalize alike collapse
            // into one and the later entry wins.
            resultat[Regles.SerieNormalisee(serie)] = new FicheRegistre(id, Texte(e, "statut"));
        }
        return resultat;
    }

    /// <summary>
    /// badge() : le jeton, son échéance et le nom de l'atelier. null si le jeton
    /// n'a pas la forme attendue, jeton absent ou expire absent.
    /// </summary>
    public static Badge? LireBadge(string json)
    {
        if (Objet(json) is not { } o) return null;
        var jeton = Texte(o, "jeton");
        // The token must be 1 to 4096 visible ASCII characters; a space, control character or
        // anything above '~' rejects the whole badge.
        if (jeton.Length is > 4096 or 0 || !jeton.All(c => c > ' ' && c < 127)) return null;
        if (!o.TryGetProperty("expire", out var expire) || expire.ValueKind != JsonValueKind.Number)
            return null;
        // A whole number is taken as is; a fractional one is truncated toward zero by the cast, so
        // 1700000000.9 becomes 1700000000.
        var timestamp = expire.TryGetInt64(out var secondes) ? secondes : (long)expire.GetDouble();
        return new Badge(jeton, timestamp, Texte(o, "organisation"));
    }

    /// <summary>
    /// fabrication() : série, jeton, code et site d'une Écrin. null si l'un d'eux manque ;
    /// un nom absent prend la série.
    /// </summary>
    public static Fabrication? LireFabrication(string json)
    {
        if (Objet(json) is not { } o) return null;
        var f = new Fabrication(Texte(o, "serie"), Texte(o, "jeton"), Texte(o, "code"),
            Texte(o, "site_id"), Texte(o, "nom"));
        if (f.Serie.Length == 0 || f.Jeton.Length == 0 || f.Code.Length == 0 || f.SiteId.Length == 0)
            return null;
        // A missing name falls back to the serial; the other four fields are mandatory.
        return f.Nom.Length > 0 ? f : f with { Nom = f.Serie };
    }

    /// <summary>
    /// manifeste() : la fiche du serveur de mise à jour. null si la forme est autre,
    /// version vide ou non numérique, condensé qui n'est pas un SHA-256, adresse qui n'est pas
    /// un .exe en HTTPS du cloud ou passe par un tunnel.
    /// </summary>
    public static Manifeste? LireManifeste(string json)
    {
        if (Objet(json) is not { } o) return null;
        var version = Texte(o, "version");
        // The digest is lowercased before the check, so an uppercase hex digest from the server is
        // still accepted.
        var sha = Texte(o, "sha256").ToLowerInvariant();
        // The version holds only digits and dots, 1 to 32 characters; shape such as "1..2" is not
        // checked here.
        if (version.Length == 0 || version.Length > 32
            || !version.All(c => char.IsAsciiDigit(c) || c == '.'))
            return null;
        if (sha.Length != 64 || !sha.All(char.IsAsciiHexDigitLower))
            return null;
        // The host must belong to the cloud and must not be a tunnel host, the scheme must be
        // HTTPS and the path must end in .exe, case ignored.
        if (!Uri.TryCreate(Texte(o, "url"), UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps || !Regles.EstHoteDuCloud(url.Host)
            || Regles.EstHoteDuTunnel(url.Host)
            || !url.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return null;
        return new Manifeste(version, url, sha, Texte(o, "notes"));
    }
}

using System.Globalization;
using System.Text.Json;

namespace DalleZo;

/// <summary>
/// La dernière réponse de /studio/api/parc et son heure, gardées sur le disque (parc.json) pour
/// la page hors ligne.
/// </summary>
public sealed class MemoireParc(string dossier)
{
    private readonly string fichier = Path.Combine(dossier, "parc.json");

    public void Enregistrer(string json, DateTimeOffset quand)
    {
        Directory.CreateDirectory(dossier);
        File.WriteAllText(fichier, JsonSerializer.Serialize(new { le = quand.ToString("o", CultureInfo.InvariantCulture), reponse = json }));
    }

    /// <summary>Le parc gardé et son heure ; null s'il manque ou ne se lit pas.</summary>
    public (LectureParc Parc, DateTimeOffset Le)? Relire()
    {
        try
        {
            if (!File.Exists(fichier)) { return null; }
            using var doc = JsonDocument.Parse(File.ReadAllText(fichier));
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object
                || !r.TryGetProperty("le", out var le) || le.ValueKind != JsonValueKind.String
                || !DateTimeOffset.TryParse(le.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var quand)
                || !r.TryGetProperty("reponse", out var rep) || rep.ValueKind != JsonValueKind.String
                || Lectures.LireParc(rep.GetString()!) is not { } parc)
                return null;
            return (parc, quand);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public void Effacer()
    {
        try { File.Delete(fichier); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
    }
}

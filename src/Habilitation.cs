using System.Text.Json;

namespace DalleZo;

/// <summary>
/// Le badge de l'habilitation locale, gardé sur le disque (habilitation.json) : il ouvre les
/// Écrins de ce réseau sans le cloud, jusqu'à son échéance et pas au-delà.
/// </summary>
public sealed class Habilitation(string dossier)
{
    private readonly string fichier = Path.Combine(dossier, "habilitation.json");

    /// <summary>Le badge gardé, valable ou non ; null s'il n'y en a pas.</summary>
    public Badge? Badge
    {
        get
        {
            try { return File.Exists(fichier) ? Lectures.LireBadge(File.ReadAllText(fichier)) : null; }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException) { return null; }
        }
    }

    /// <summary>L'échéance du badge gardé, même passée (« expirée le »).</summary>
    public DateTimeOffset? Expire => Badge is { } b ? DateTimeOffset.FromUnixTimeSeconds(b.Expire) : null;

    /// <summary>Un badge dont l'échéance est encore à venir.</summary>
    public bool Valide => Jeton is not null;

    /// <summary>Le jeton, seulement tant que le badge est valable.</summary>
    public string? Jeton => Badge is { } b && DateTimeOffset.FromUnixTimeSeconds(b.Expire) > DateTimeOffset.UtcNow ? b.Jeton : null;

    public void Enregistrer(Badge badge)
    {
        Directory.CreateDirectory(dossier);
        File.WriteAllText(fichier, JsonSerializer.Serialize(new { jeton = badge.Jeton, expire = badge.Expire, organisation = badge.Organisation }));
    }

    public void Effacer()
    {
        try { File.Delete(fichier); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
    }
}

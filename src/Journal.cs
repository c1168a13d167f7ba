namespace DalleZo;

/// <summary>
/// Le journal de l'application : une ligne datée par événement, dans journal.log du dossier
/// donné. Un seul verrou pour toutes les instances : Program et la fenêtre écrivent au même fichier.
/// </summary>
public sealed class Journal(string dossier)
{
    private static readonly object Verrou = new();

    /// <summary>Le fichier du journal (Aide → journal).</summary>
    public string Chemin { get; } = Path.Combine(dossier, "journal.log");

    public void Ecrire(string texte)
    {
        Ajouter(Chemin, DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture)
            + "  " + texte + Environment.NewLine);
    }

    /// <summary>
    /// Ajoute le texte au bout du fichier (journal, trace), sans fermer la porte à qui le lit en
    /// même temps : sous Mono, un ajout refusé pour partage perdrait la ligne.
    /// </summary>
    internal static void Ajouter(string chemin, string texte)
    {
        lock (Verrou)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
                using var flux = new FileStream(chemin, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                var octets = System.Text.Encoding.UTF8.GetBytes(texte);
                flux.Write(octets, 0, octets.Length);
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
        }
    }
}

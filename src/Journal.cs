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
        var ligne = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture)
            + "  " + texte + Environment.NewLine;
        lock (Verrou)
        {
            try
            {
                Directory.CreateDirectory(dossier);
                File.AppendAllText(Chemin, ligne);
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
        }
    }
}

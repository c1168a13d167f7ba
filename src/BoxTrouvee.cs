/*
 * Immutable record of a discovered box, with value equality; Cle gives its host-and-port key.
 */
namespace DalleZo;

public sealed record BoxTrouvee(string Hote, int Port, string Nom, string Version, string Serie, string Empreinte, bool Enregistree)
{
    /// <summary>
    /// Joins host and port with a colon, e.g. "host" and 80 give "host:80".
    /// </summary>
    public string Cle => $"{Hote}:{Port}";
}

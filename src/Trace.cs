/*
 * Appends one line per cloud exchange to trace.log: each line gets a local HH:mm:ss.fff time
 * prefix and is written through Journal.Ajouter, so it shares that method's single lock and its
 * append with shared read access.
 */
using System.Net;
using System.Text.Json;

namespace DalleZo;

/// <summary>La trace des appels au cloud (trace.log dans Dossiers.App) : requête, réponse, échec.</summary>
public static class Trace
{
    public static string Chemin => Path.Combine(Dossiers.App, "trace.log");

    /// <summary>
    /// When headers are given, they follow the address after two spaces, serialised as JSON; null
    /// adds nothing.
    /// </summary>
    public static void Req(string methode, string adresse, object? entetes) =>
        Ecrire("req → " + methode + " " + adresse
            + (entetes is null ? "" : "  " + JsonSerializer.Serialize(entetes)) + "\n");

    public static void Res(HttpStatusCode statut, string adresse, string corps) =>
        Ecrire("res ← " + (int)statut + " " + adresse + "  " + corps + "\n");

    public static void Ecrire(string texte) =>
        Journal.Ajouter(Chemin, DateTimeOffset.Now.ToString("HH:mm:ss.fff ", System.Globalization.CultureInfo.InvariantCulture) + texte);
}

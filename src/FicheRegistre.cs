/*
 * Immutable record pairing an id string with a status string, compared by value.
 */
namespace DalleZo;

public sealed record FicheRegistre(string Id, string Statut);

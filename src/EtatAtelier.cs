/*
 * Immutable record pairing a text mention with a GesteAtelier value, compared by value.
 */
namespace DalleZo;

public sealed record EtatAtelier(string Mention, GesteAtelier Geste);

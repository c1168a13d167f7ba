// Mode terrain : quand la salle n'a pas de réseau, le studio continue sur la dernière liste d'habilitation.

namespace DalleZo;

/// <summary>Ce qu'il y a à montrer hors ligne — le parc connu, l'habilitation et ce que le réseau local donne.</summary>
public sealed record VueHorsLigne(
    IReadOnlyList<NorvenixParc> Parc,
    DateTimeOffset? ParcLe,
    string? Organisation,
    IReadOnlyList<BoxTrouvee> Reseau,
    bool HabilitationValide,
    DateTimeOffset? HabilitationExpire,
    string? Motif);

/// <summary>Une ligne de l'écran — la box et son état.</summary>
public sealed record LigneAtelier(BoxTrouvee Box, EtatAtelier Etat);

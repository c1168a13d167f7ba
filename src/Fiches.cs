namespace DalleZo;

/// <summary>Le compte connecté et ses deux rôles (GET /api/moi).</summary>
public sealed record Moi(string Email, bool Studio, bool Exploitant);

/// <summary>Un Écrin du parc du compte (GET /studio/api/parc).</summary>
public sealed record NorvenixParc(string Id, string Nom, string Serie, string Version);

/// <summary>Le parc lu : ses Écrins, l'organisation et le compte qui l'a demandé.</summary>
public sealed record LectureParc(IReadOnlyList<NorvenixParc> Ecrins, string Organisation, string Compte);

/// <summary>Le badge de l'habilitation locale ; <c>Expire</c> en secondes Unix.</summary>
public sealed record Badge(string Jeton, long Expire, string Organisation);

/// <summary>L'identité qu'une fabrication de l'Atelier donne à un Écrin.</summary>
public sealed record Fabrication(string Serie, string Jeton, string Code, string SiteId, string Nom);

/// <summary>La fiche du canal de mise à jour.</summary>
public sealed record Manifeste(string Version, Uri Url, string Sha256, string Notes);

/// <summary>Un échange avec le cloud qui ne peut pas aboutir.</summary>
public sealed class LoginException(string message) : Exception(message);

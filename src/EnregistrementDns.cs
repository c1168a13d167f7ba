namespace DalleZo;
using System.Collections.Generic;
using System.Net;

/// <summary>Un enregistrement lu dans une réponse mDNS.</summary>
public sealed record EnregistrementDns(
    string Nom, TypeDns Type, uint Ttl,
    string? Cible = null, int Port = 0, IPAddress? Adresse = null);

/// <summary>Une réponse DNS analysée, enregistrements des trois sections confondus.</summary>
public sealed record ReponseDns(
    ushort Id, bool Tronquee, IReadOnlyList<EnregistrementDns> Enregistrements);

/// <summary>Résultat d'une résolution SRV mDNS : les Écrins servies, et le diagnostic pour le journal.</summary>
public sealed record ResolutionMdns(
    IReadOnlyList<(string Hote, IPAddress Ip, int Port)> Trouvees,
    IReadOnlyList<string> InstancesSansSrv,
    IReadOnlyList<string> HotesSansAdresse);

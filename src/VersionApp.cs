using System.Reflection;

namespace DalleZo;

/// <summary>
/// Version de l'application, lue de l'attribut
/// <c>AssemblyInformationalVersionAttribute</c> de l'assembly.
/// </summary>
public static class VersionApp
{
    /// <summary>Numéro sans les métadonnées de build (ce qui suit « + »).</summary>
    public static readonly string Numero =
        (typeof(VersionApp).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "0.0.0")
        .Split('+')[0];
}

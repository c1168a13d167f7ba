using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace DalleZo;

/// <summary>
/// Résultat d’un appel réseau : statut, corps en octets, en-têtes utiles. Le <em>corps</em> y reste brut
/// — sa lecture (JSON, texte, fichier) est décidée par l’appelant.
/// </summary>
public sealed record Reponse(int Statut, byte[] Octets, string? Type, string? Disposition, Uri? Location)
{
    /// <summary>Version texte (UTF-8), pour JSON et messages.</summary>
    public string Texte => Encoding.UTF8.GetString(Octets);
}

/// <summary>
/// Le client http d’État : <strong>le seul</strong> endroit de l’application où l’on ouvre un
/// chemin réseau, et le seul à ajouter un jeton d’autorisation. Cookies manuels,
/// contenu décompressé, redirections non suivies. Aucun délai global :
/// c’est le délai de chaque appel qui commande.
/// </summary>
public sealed class ClientCloud : IDisposable
{
    /// <summary>Taille maximale acceptée d’un contenu.</summary>
    public const int TailleMax = 32 * 1024 * 1024;

    private readonly HttpClient http;
    private readonly Func<Uri, Task<string>> cookies;

    /// <param name="cookies">Le cookie d’un compte pour une adresse, chaîne vide si aucun.</param>
    public ClientCloud(Func<Uri, Task<string>> cookies)
    {
        this.cookies = cookies;
        // Automatic cookies are off, so only the header built from the callback is sent. The
        // client timeout is infinite, so each call's delay governs.
        http = new(new HttpClientHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        }) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DalleZo/" + VersionApp.Numero + " (Windows)");
    }

    /// <summary>Le client sous-jacent — pour les cas qui ne passent pas par les trois méthodes.</summary>
    public HttpClient Http => http;

    /// <summary>Un GET, jeton compris, corps rendu en octets.</summary>
    public Task<Reponse> Get(Uri u, TimeSpan delai, string? accepter = "application/json") =>
        Envoyer(new(HttpMethod.Get, u), delai, accepter);

    /// <summary>Un POST de `corps` sérialisé en JSON.</summary>
    public Task<Reponse> PostJson(Uri u, object corps, TimeSpan delai)
    {
        var m = new HttpRequestMessage(HttpMethod.Post, u)
        {
            Content = new StringContent(JsonSerializer.Serialize(corps), Encoding.UTF8, "application/json"),
        };
        return Envoyer(m, delai, "application/json");
    }

    /// <summary>Un POST de formulaire codé (`x-www-form-urlencoded`).</summary>
    public Task<Reponse> PostFormulaire(Uri u, IEnumerable<KeyValuePair<string, string>> champs, TimeSpan delai)
    {
        var m = new HttpRequestMessage(HttpMethod.Post, u) { Content = new FormUrlEncodedContent(champs) };
        return Envoyer(m, delai, null);
    }

    private async Task<Reponse> Envoyer(HttpRequestMessage m, TimeSpan delai, string? accepter)
    {
        var adresse = m.RequestUri!.AbsoluteUri;
        string? jeton = null;
        var cookie = await cookies(m.RequestUri).ConfigureAwait(false);
        // An empty string means no account for this address, so neither Cookie nor Authorization
        // is sent.
        if (cookie is not "")
        {
            m.Headers.TryAddWithoutValidation("Cookie", cookie);
            // The bearer token comes from the first "jeton=" pair of the cookie, and later pairs
            // are ignored; "a=1; jeton=xyz" gives the token "xyz".
            foreach (var morceau in cookie.Split(';'))
            {
                var paire = morceau.Trim();
                if (paire.StartsWith("jeton=", StringComparison.Ordinal)) { jeton = paire["jeton=".Length..]; break; }
            }
        }
        if (jeton is not null)
            m.Headers.TryAddWithoutValidation("Authorization", "Bearer " + jeton);
        if (accepter is not null)
            m.Headers.TryAddWithoutValidation("Accept", accepter);
        // The trace gets only a masked header, so the token itself never reaches the log.
        var entetes = jeton is null ? (object?)null : new { authorization = "Bearer ***" };
        Trace.Req(m.Method.Method, adresse, entetes);

        using var expire = new CancellationTokenSource(delai);
        try
        {
            // Completing on headers lets the body be read in chunks, under both the size cap and
            // the same expiry token.
            using var r = await http.SendAsync(m, HttpCompletionOption.ResponseHeadersRead, expire.Token).ConfigureAwait(false);
            // A relative Location is resolved against the address of the request.
            var location = r.RequestMessage!.RequestUri is { } origine && r.Headers.Location is { } destination ? new Uri(origine, destination) : null;
            // The handler does not follow redirects, so the caller gets the status and Location
            // with an empty body.
            if (r.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect
                or HttpStatusCode.RedirectKeepVerb or HttpStatusCode.TemporaryRedirect
                or (HttpStatusCode)308)
            {
                Trace.Res(r.StatusCode, adresse, "[redirection]");
                return new((int)r.StatusCode, [], null, null, location);
            }
            using Stream flux = await r.Content.ReadAsStreamAsync(expire.Token).ConfigureAwait(false);
            using MemoryStream tampon = new();
            var bloc = new byte[64 * 1024];
            int n;
            while ((n = await flux.ReadAsync(bloc, expire.Token).ConfigureAwait(false)) > 0)
            {
                // The size is checked before writing, so the buffer never goes past TailleMax;
                // exactly 32 MiB is accepted and one more byte throws.
                if (tampon.Length + n > TailleMax)
                    throw new LoginException("Contenu trop grand (max " + TailleMax + " octets).");
                await tampon.WriteAsync(bloc.AsMemory(0, n), expire.Token);
            }
            var octets = tampon.ToArray();
            // Error statuses are answered like the others, body included: the caller reads the
            // status. Bodies under 600 bytes are traced in full, and larger ones only as a placeholder.
            Trace.Res(r.StatusCode, adresse, octets.Length < 600 ? Encoding.UTF8.GetString(octets) : "[contenu]");
            return new((int)r.StatusCode, octets, r.Content.Headers.ContentType?.MediaType,
                r.Content.Headers.ContentDisposition?.ToString(), location);
        }
        catch (OperationCanceledException) when (expire.IsCancellationRequested)
        {
            // This is reached only when this call's own delay expired; other cancellations
            // propagate unchanged.
            var msg = "Aucune réponse du service après " + (int)delai.TotalSeconds + " s.";
            Trace.Ecrire("req !! " + m.Method.Method + " " + adresse + "  → " + msg + "\n");
            return new(0, [], null, null, null);
        }
        catch (HttpRequestException e)
        {
            // The inner exception usually carries the resolver's message, which is matched against
            // two known name-resolution failures.
            var cause = e.InnerException?.Message ?? e.Message;
            var msg = cause == "A server with the specified hostname could not be found"
                      || cause == "Name or service not known"
                ? "Impossible de joindre le cloud — vérifiez votre connexion Internet."
                : "Le cloud ne répond plus (" + cause + ").";
            Trace.Ecrire("req !! " + m.Method.Method + " " + adresse + "  → " + msg + "\n");
            return new(0, [], null, null, null);
        }
    }

    /// <summary>
    /// Assainit le nom proposé par l’hôte : sans chemin, sans caractère interdit, sans nom réservé.
    /// </summary>
    public static string NomDeFichierSur(string? propose, string parDefaut)
    {
        var nom = (propose ?? "").Trim().Trim('"');
        // Only the part after the last slash or backslash is kept, so "..\a\b.txt" gives "b.txt".
        nom = nom[(nom.LastIndexOfAny(['/', '\\']) + 1)..];
        HashSet<char> interdits = [.. Path.GetInvalidFileNameChars(), '<', '>', ':', '"', '/', '\\', '|', '?', '*'];
        // Forbidden and control characters become '_', and leading or trailing spaces and dots are
        // trimmed because Windows drops them.
        nom = new string([.. nom.Select(c => interdits.Contains(c) || char.IsControl(c) ? '_' : c)])
            .Trim(' ', '.');
        var racine = Path.GetFileNameWithoutExtension(nom).ToUpperInvariant();
        // Reserved device names are checked on the stem, so "con.txt" and "COM1.log" also fall
        // back to parDefaut, as does an empty result.
        if (nom.Length == 0
            || racine is "CON" or "PRN" or "AUX" or "NUL"
            || (racine.Length == 4 && (racine.StartsWith("COM", StringComparison.Ordinal) || racine.StartsWith("LPT", StringComparison.Ordinal)) && char.IsAsciiDigit(racine[3])))
            nom = parDefaut;
        // Truncation keeps the extension: a 130-character name ending in ".pdf" keeps its first
        // 116 characters plus ".pdf". An extension of 120 characters or more is cut like the rest.
        var ext = Path.GetExtension(nom);
        if (nom.Length > 120)
            nom = ext.Length < 120 ? nom[..(120 - ext.Length)] + ext : nom[..120];
        return nom;
    }

    /// <summary>Le nom de fichier porté par un <c>Content-Disposition</c>, « * » d’abord.</summary>
    public static string? NomDeDisposition(string? disposition)
    {
        if (disposition is null) return null;
        try
        {
            var cd = System.Net.Http.Headers.ContentDispositionHeaderValue.Parse(disposition);
            // The starred form is preferred, and the plain name may still carry quotes.
            return cd.FileNameStar ?? cd.FileName?.Trim('"');
        }
        catch (FormatException) { return null; }
    }

    /// <summary>Premier chemin libre dans le dossier : « nom », puis « nom (1) », etc.</summary>
    public static string CheminLibre(string dossier, string nom)
    {
        var chemin = Path.Combine(dossier, nom);
        var racine = Path.GetFileNameWithoutExtension(nom);
        var ext = Path.GetExtension(nom);
        // The loop stops after 999 suffixes, and the last path tried is returned even if it
        // exists.
        for (var i = 1; File.Exists(chemin) && i < 1000; i++)
            chemin = Path.Combine(dossier, $"{racine} ({i}){ext}");
        return chemin;
    }

    /// <inheritdoc />
    public void Dispose() => http.Dispose();
}

// Remplaçant de Microsoft.Web.WebView2.Core (le moteur Edge de Windows, absent de ce poste) :
// les seuls types, membres, événements et valeurs dont FenetrePrincipale se sert. Pas de
// moteur JavaScript : les pages sont chargées (HttpClient, dossiers virtuels) et montrées en
// source par le contrôle WebView2 du même assemblage ; les gestes de la page viennent de sa
// ligne de saisie. Voir README.
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException : Exception
{
    public WebView2RuntimeNotFoundException() : base("WebView2 runtime not found") { }
}

public class CoreWebView2EnvironmentOptions
{
    public string? Language { get; set; }
}

public class CoreWebView2Environment
{
    public string? UserDataFolder { get; private set; }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
        string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
        => Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });

    /// <summary>
    /// This gives this assembly's version with a label, in place of the installed WebView2 runtime
    /// version that WebView2 reports.
    /// </summary>
    public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null)
        => typeof(CoreWebView2).Assembly.GetName().Version + " (remplaçant sans moteur JavaScript)";
}

public enum CoreWebView2NavigationKind { Reload, BackOrForward, NewDocument }
public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }
public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation }
public enum CoreWebView2PermissionState { Default, Allow, Deny }
public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
public enum CoreWebView2DownloadInterruptReason { None, FileFailed, NetworkFailed, UserCanceled }
public enum CoreWebView2WebErrorStatus
{
    Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors,
    CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse,
    ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved,
    OperationCanceled, RedirectFailed, UnexpectedError,
}

public class CoreWebView2NavigationStartingEventArgs(string uri, CoreWebView2NavigationKind kind) : EventArgs
{
    public string Uri { get; } = uri;
    public CoreWebView2NavigationKind NavigationKind { get; } = kind;
    public bool Cancel { get; set; }
}

public class CoreWebView2SourceChangedEventArgs(bool nouveau) : EventArgs
{
    public bool IsNewDocument { get; } = nouveau;
}

public class CoreWebView2ContentLoadingEventArgs(bool erreur) : EventArgs
{
    public bool IsErrorPage { get; } = erreur;
}

public class CoreWebView2NavigationCompletedEventArgs(bool succes, CoreWebView2WebErrorStatus statut) : EventArgs
{
    public bool IsSuccess { get; } = succes;
    public CoreWebView2WebErrorStatus WebErrorStatus { get; } = statut;
}

public class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

public class CoreWebView2LaunchingExternalUriSchemeEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public class CoreWebView2ServerCertificateErrorDetectedEventArgs(string uri, CoreWebView2WebErrorStatus statut) : EventArgs
{
    public string RequestUri { get; } = uri;
    public CoreWebView2WebErrorStatus ErrorStatus { get; } = statut;
    public CoreWebView2ServerCertificateErrorAction Action { get; set; } = CoreWebView2ServerCertificateErrorAction.Default;
}

public class CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind) : EventArgs
{
    public string Uri { get; } = uri;
    public CoreWebView2PermissionKind PermissionKind { get; } = kind;
    public CoreWebView2PermissionState State { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs(string source, string json) : EventArgs
{
    public string Source { get; } = source;
    public string WebMessageAsJson { get; } = json;
}

public class CoreWebView2DownloadOperation
{
    public string Uri { get; internal set; } = "";
    public string ResultFilePath { get; internal set; } = "";
    public CoreWebView2DownloadState State { get; internal set; }
    public CoreWebView2DownloadInterruptReason InterruptReason { get; internal set; }
    public event EventHandler<object>? StateChanged;
    internal void Changer(CoreWebView2DownloadState etat) { State = etat; StateChanged?.Invoke(this, this); }
}

public class CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation op) : EventArgs
{
    public CoreWebView2DownloadOperation DownloadOperation { get; } = op;
    public string ResultFilePath { get; set; } = op.ResultFilePath;
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
}

/// <summary>
/// This stub reads only IsWebMessageEnabled and UserAgent. The other flags are kept but change
/// nothing, unlike WebView2, where they switch the matching browser features.
/// </summary>
public class CoreWebView2Settings
{
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2-remplacant";
}

public class CoreWebView2Cookie(string name, string value)
{
    public string Name { get; } = name;
    public string Value { get; } = value;
}

/// <summary>Les cookies, gardés comme par WebView2 dans le dossier de données (cookies.txt).</summary>
public class CoreWebView2CookieManager
{
    private readonly string? fichier;
    private readonly List<string> recus = [];

    internal CoreWebView2CookieManager(string? dossier)
    {
        if (dossier is null) { return; }
        fichier = Path.Combine(dossier, "cookies.txt");
        if (!File.Exists(fichier)) { return; }
        foreach (var ligne in File.ReadAllLines(fichier))
        {
            var espace = ligne.IndexOf(' ');
            Garder(ligne[..espace], ligne[(espace + 1)..]);
        }
    }

    internal CookieContainer Boite { get; private set; } = new();

    /// <summary>Un Set-Cookie reçu pour une adresse : dans la boîte et sur le disque.</summary>
    internal void Garder(string adresse, string entete)
    {
        try { Boite.SetCookies(new Uri(adresse), entete); }
        catch (CookieException) { return; }
        recus.Add(adresse + " " + entete);
        Enregistrer();
    }

    private void Enregistrer()
    {
        if (fichier is null) { return; }
        Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
        File.WriteAllLines(fichier, recus);
    }

    public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        => Task.FromResult(Boite.GetCookies(new Uri(uri)).Cast<Cookie>()
            .Select(c => new CoreWebView2Cookie(c.Name, c.Value)).ToList());

    public void DeleteAllCookies()
    {
        Boite = new();
        recus.Clear();
        Enregistrer();
    }
}

/// <summary>Le moteur : navigation, événements dans l'ordre de WebView2, cookies, dossiers virtuels.</summary>
public class CoreWebView2
{
    private readonly Action<string, string> montrer;
    private readonly Action<string> statut;
    private readonly Dictionary<string, string> dossiers = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> certificatsAdmis = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> historique = [];
    private readonly List<string> scripts = [];
    private int numero;

    internal CoreWebView2(string? dossier, Action<string, string> montrer, Action<string> statut)
    {
        CookieManager = new(dossier);
        this.montrer = montrer;
        this.statut = statut;
    }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2CookieManager CookieManager { get; }
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = "";
    public bool CanGoBack => historique.Count > 1;

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2ContentLoadingEventArgs>? ContentLoading;
    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs>? ServerCertificateErrorDetected;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs>? LaunchingExternalUriScheme;
    public event EventHandler<object>? DocumentTitleChanged;

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
    {
        // The script is only stored and is never run. WebView2 runs it on every new document.
        scripts.Add(script);
        return Task.FromResult("script" + scripts.Count);
    }

    /// <summary>
    /// Nothing is evaluated: the script text goes to the status line and the console, and the
    /// result is always the string "null". WebView2 runs the script and returns its result as JSON.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string script)
    {
        statut(script);
        Console.WriteLine("script : " + script);
        return Task.FromResult("null");
    }

    /// <summary>
    /// accessKind is ignored, and only the host-to-folder mapping is kept. In WebView2, accessKind
    /// governs whether other origins may reach those files.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        => dossiers[hostName] = folderPath;

    public void Navigate(string uri) => _ = Charger(uri, CoreWebView2NavigationKind.NewDocument);

    public void Reload() => _ = Charger(Source, CoreWebView2NavigationKind.Reload);

    public void GoBack()
    {
        if (CanGoBack) { _ = Charger(historique[historique.Count - 2], CoreWebView2NavigationKind.BackOrForward); }
    }

    /// <summary>Un geste de la page : un message, une demande de permission (« ? »), un lien en nouvelle fenêtre (« + »), ou un lien suivi.</summary>
    internal void Geste(string texte)
    {
        if (texte.StartsWith("?", StringComparison.Ordinal))
        {
            if (!Enum.TryParse<CoreWebView2PermissionKind>(texte.Substring(1).Trim(), out var kind)) { return; }
            var demande = new CoreWebView2PermissionRequestedEventArgs(Source, kind);
            PermissionRequested?.Invoke(this, demande);
            var reponse = $"permission {kind} → {demande.State}";
            statut(reponse);
            Console.WriteLine(reponse + " : " + Source);
            return;
        }
        if (texte.StartsWith("{", StringComparison.Ordinal))
        {
            if (Settings.IsWebMessageEnabled) { WebMessageReceived?.Invoke(this, new(Source, texte)); }
            return;
        }
        var nouvelle = texte.StartsWith("+", StringComparison.Ordinal);
        var lien = Resoudre(nouvelle ? texte.Substring(1).Trim() : texte);
        if (!nouvelle) { Navigate(lien); return; }
        var e = new CoreWebView2NewWindowRequestedEventArgs(lien);
        NewWindowRequested?.Invoke(this, e);
        if (!e.Handled) { Navigate(lien); }
    }

    private string Resoudre(string lien)
        => Uri.TryCreate(Source, UriKind.Absolute, out var ici) && Uri.TryCreate(ici, lien, out var u) ? u.AbsoluteUri : lien;

    private async Task Charger(string adresse, CoreWebView2NavigationKind kind)
    {
        var moi = ++numero;
        // An address that is not an absolute URI is dropped silently, with no event. WebView2's
        // Navigate throws ArgumentException for an invalid URI.
        if (!Uri.TryCreate(adresse, UriKind.Absolute, out var u)) { return; }
        for (var saut = 0; saut < 20; saut++)
        {
            var depart = new CoreWebView2NavigationStartingEventArgs(u.AbsoluteUri, kind);
            NavigationStarting?.Invoke(this, depart);
            Console.WriteLine((depart.Cancel ? "navigation annulée : " : "navigation → ") + u.AbsoluteUri);
            if (depart.Cancel) { Finir(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
            if (moi != numero) { return; }
            if (dossiers.TryGetValue(u.Host, out var dossier))
            {
                var fichier = Path.Combine(dossier, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
                var html = File.Exists(fichier) ? File.ReadAllText(fichier) : null;
                Afficher(u.AbsoluteUri, html ?? "<title>404</title>introuvable : " + fichier, kind, html is null ? 404 : 200);
                return;
            }
            if (u.Scheme is not ("http" or "https"))
            {
                // The handler's Cancel is never read and nothing is launched, and no
                // NavigationCompleted follows. WebView2 offers to open the external application
                // unless Cancel is set.
                LaunchingExternalUriScheme?.Invoke(this, new(u.AbsoluteUri));
                return;
            }
            var (reponse, erreur) = await Demander(u);
            if (moi != numero) { reponse?.Dispose(); return; }
            if (reponse is null)
            {
                Afficher(u.AbsoluteUri, "<title>" + erreur + "</title>pas de réponse : " + u.AbsoluteUri, kind, 0, erreur);
                return;
            }
            using (reponse)
            {
                if ((int)reponse.StatusCode is >= 300 and < 400 && reponse.Headers.Location is { } loin)
                {
                    u = new Uri(u, loin);
                    kind = CoreWebView2NavigationKind.NewDocument;
                    continue;
                }
                var octets = await reponse.Content.ReadAsByteArrayAsync();
                if (moi != numero) { return; }
                if (reponse.Content.Headers.ContentDisposition is { DispositionType: "attachment" } cd)
                {
                    Telecharger(u, cd, octets);
                    Finir(false, CoreWebView2WebErrorStatus.ConnectionAborted);
                    return;
                }
                Afficher(u.AbsoluteUri, System.Text.Encoding.UTF8.GetString(octets), kind, (int)reponse.StatusCode);
                return;
            }
        }
    }

    /// <summary>Un saut de la navigation ; un certificat refusé est soumis au programme.</summary>
    private async Task<(HttpResponseMessage?, CoreWebView2WebErrorStatus)> Demander(Uri u)
    {
        for (var essai = 0; essai < 2; essai++)
        {
            var refuse = false;
            using var client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                ServerCertificateCustomValidationCallback = (_, _, _, erreurs) =>
                    erreurs == System.Net.Security.SslPolicyErrors.None || certificatsAdmis.Contains(u.Host) || !(refuse = true),
            }) { Timeout = TimeSpan.FromSeconds(20) };
            var m = new HttpRequestMessage(HttpMethod.Get, u.GetLeftPart(UriPartial.Query));
            m.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
            if (CookieManager.Boite.GetCookieHeader(u) is { Length: > 0 } cookies) { m.Headers.TryAddWithoutValidation("Cookie", cookies); }
            try
            {
                var r = await client.SendAsync(m);
                if (r.Headers.TryGetValues("Set-Cookie", out var poses)) { foreach (var p in poses) { CookieManager.Garder(u.AbsoluteUri, p); } }
                return (r, CoreWebView2WebErrorStatus.Unknown);
            }
            catch (HttpRequestException) when (refuse)
            {
                var e = new CoreWebView2ServerCertificateErrorDetectedEventArgs(u.AbsoluteUri, CoreWebView2WebErrorStatus.CertificateIsInvalid);
                ServerCertificateErrorDetected?.Invoke(this, e);
                if (e.Action != CoreWebView2ServerCertificateErrorAction.AlwaysAllow) { return (null, CoreWebView2WebErrorStatus.CertificateIsInvalid); }
                certificatsAdmis.Add(u.Host);
            }
            catch (HttpRequestException) { return (null, CoreWebView2WebErrorStatus.CannotConnect); }
            catch (TaskCanceledException) { return (null, CoreWebView2WebErrorStatus.Timeout); }
        }
        return (null, CoreWebView2WebErrorStatus.CertificateIsInvalid);
    }

    private void Telecharger(Uri u, ContentDispositionHeaderValue cd, byte[] octets)
    {
        var nom = (cd.FileNameStar ?? cd.FileName ?? Path.GetFileName(u.AbsolutePath)).Trim('"');
        var op = new CoreWebView2DownloadOperation
        {
            Uri = u.AbsoluteUri,
            ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", nom),
        };
        var e = new CoreWebView2DownloadStartingEventArgs(op);
        DownloadStarting?.Invoke(this, e);
        if (e.Cancel) { return; }
        op.ResultFilePath = e.ResultFilePath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(op.ResultFilePath)!);
            File.WriteAllBytes(op.ResultFilePath, octets);
            op.Changer(CoreWebView2DownloadState.Completed);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            op.InterruptReason = CoreWebView2DownloadInterruptReason.FileFailed;
            op.Changer(CoreWebView2DownloadState.Interrupted);
        }
    }

    private void Afficher(string adresse, string html, CoreWebView2NavigationKind kind, int statutHttp,
        CoreWebView2WebErrorStatus erreur = CoreWebView2WebErrorStatus.Unknown)
    {
        if (kind == CoreWebView2NavigationKind.BackOrForward) { historique.RemoveAt(historique.Count - 1); }
        else if (kind == CoreWebView2NavigationKind.NewDocument) { historique.Add(adresse); }
        Source = adresse;
        montrer(adresse, html);
        SourceChanged?.Invoke(this, new(true));
        var succes = statutHttp is > 0 and < 400;
        ContentLoading?.Invoke(this, new(!succes));
        DocumentTitle = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase) is { Success: true } t
            ? WebUtility.HtmlDecode(t.Groups[1].Value) : adresse;
        DocumentTitleChanged?.Invoke(this, this);
        Finir(succes, erreur);
    }

    private void Finir(bool succes, CoreWebView2WebErrorStatus statutErreur)
        => NavigationCompleted?.Invoke(this, new(succes, statutErreur));
}

using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace DalleZo;

// Vérifie si une version plus récente du studio existe, la télécharge et la lance.
//
// L'annonce est un fichier fermé, posé sur le site : ni le dépôt du code ni une API tierce.
//
// Ce que le manifeste désigne est téléchargé puis vérifié à l'empreinte SHA-256 avant que l'installateur tourne.
public static class MiseAJour
{
    // Le plafond que le studio accepte de télécharger ; un manifeste qui annonce plus n'est pas une mise à jour.
    public const long TailleMax = 400L * 1024 * 1024;

    // Installation silencieuse, sans boîte de message ni redémarrage.
    public const string ArgumentsSilencieux = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS";

    // Le manifeste au format JSON, ou nul : version, url et empreinte.
    //
    // Indisponible ou malforme, aucune mise à jour d'annoncée : le studio sert ses boxes d'abord.
    public static async Task<Manifeste?> Lire(HttpClient http, CancellationToken fin)
    {
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Get, "https://www.studio-updates.example/studio/maj/windows.json");
            // no-cache asks intermediaries for a fresh copy, so a version that was just published
            // is not hidden by a stale manifest.
            message.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var reponse = await http.SendAsync(message, fin).ConfigureAwait(false);
            if (!reponse.IsSuccessStatusCode) return null;
            var texte = await reponse.Content.ReadAsStringAsync(fin).ConfigureAwait(false);
            // A body over 65536 characters is treated as no manifest, without being parsed.
            return texte.Length > 65536 ? null : Lectures.LireManifeste(texte);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { return null; }
    }

    // L'empreinte SHA-256 d'un fichier, en caractères minuscules.
    public static string Empreinte(string fichier)
    {
        using var flux = File.OpenRead(fichier);
        return Convert.ToHexStringLower(SHA256.HashData(flux));
    }

    // Le fichier correspond à l'empreinte annoncée, casse ignorée.
    public static bool EmpreinteConforme(string fichier, string sha256)
    {
        return string.Equals(Empreinte(fichier), sha256, StringComparison.OrdinalIgnoreCase);
    }

    // Télécharge l'installateur dans le dossier donné et vérifie son empreinte.
    //
    // Progression de 0 à 100 ; chemin de l'installateur à la fin, motif sinon.
    public static async Task<(string? Installateur, string Motif)> Telecharger(HttpClient http, Manifeste m, string dossier, IProgress<int>? progression, CancellationToken fin)
    {
        Directory.CreateDirectory(dossier);
        // The file name comes from the manifest version, so a second download of the same version
        // overwrites the earlier file.
        var chemin = Path.Combine(dossier, "DalleZo-" + m.Version + "-windows.exe");
        try
        {
            using var reponse = await http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead, fin).ConfigureAwait(false);
            if (!reponse.IsSuccessStatusCode) return (null, $"le site a répondu {(int)reponse.StatusCode}");
            // Without a Content-Length, total stays 0. The size limit is then enforced only while
            // reading, and no progress is reported.
            var total = reponse.Content.Headers.ContentLength ?? 0;
            if (total > TailleMax) return (null, "fichier trop gros");
            using (var source = await reponse.Content.ReadAsStreamAsync(fin).ConfigureAwait(false))
            using (var cible = File.Create(chemin))
            {
                var tampon = new byte[65536];
                long lu = 0;
                int n;
                while ((n = await source.ReadAsync(tampon, fin).ConfigureAwait(false)) > 0)
                {
                    lu += n;
                    // The declared length may be absent or wrong, so the limit is checked on the
                    // bytes actually received. The IOException goes to the catch below, which
                    // deletes the partial file.
                    if (lu > TailleMax) throw new IOException("fichier trop gros");
                    await cible.WriteAsync(tampon.AsMemory(0, n), fin).ConfigureAwait(false);
                    // For example, 100 MiB read out of 400 MiB reports 25.
                    if (total > 0) progression?.Report((int)(lu * 100 / total));
                }
            }
            // The hash is computed only after both streams are closed, so the whole file on disk
            // is what gets checked.
            if (!EmpreinteConforme(chemin, m.Sha256))
            {
                File.Delete(chemin);
                return (null, "le fichier téléchargé ne correspond pas à son empreinte");
            }
            return (chemin, "");
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        {
            // A delete that fails, for instance because the file is still locked, is ignored so
            // that the download reason is still returned.
            try { File.Delete(chemin); } catch (IOException) { }
            return (null, "téléchargement interrompu");
        }
    }

    // Lance l'installateur silencieux ; le studio se ferme à la suite, l'installateur rouvre la version neuve.
    public static void Lancer(string installateur)
    {
        // UseShellExecute à faux : l'installateur se lance par son chemin, sans passer par le shell.
        Process.Start(new ProcessStartInfo(installateur, ArgumentsSilencieux) { UseShellExecute = false });
    }
}

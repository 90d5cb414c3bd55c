/*
 * Fetches a JSON release announcement and offers it only when its version is newer than the
 * running assembly. Download saves the installer and keeps it only when its size and SHA-256 match
 * the announcement, then records it as a pending entry in a JSON file under the data root.
 * InstallAfterExit reads that entry, clears it, checks the file again and starts it through the
 * shell. One shared HttpClient with a ten-minute timeout serves both requests.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using TrackPixel.Learning;

namespace TrackPixel;

/// <summary>
/// Release check against the Peldevik server, verified download, and installation once the
/// program has closed.
/// </summary>
public static class SoftwareUpdates
{
    public const string Manifest = "https://peldevik.example/trackpixel-v2/updates/latest.json";
    const string PendingFile = "mise-a-jour.json";
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Version of this assembly, compared with the announced one.
    /// </summary>
    static Version Current => typeof(SoftwareUpdates).Assembly.GetName().Version!;

    public static async Task<UpdateCheck> Check()
    {
        var release = JsonSerializer.Deserialize<SoftwareRelease>(await http.GetStringAsync(Manifest), Contract.Json)
            ?? throw new InvalidDataException("Annonce de mise à jour invalide.");
        // Only schema 1 with a parseable version is accepted. Anything else throws, and the menu
        // shows the message.
        if (release.Schema != 1 || !Version.TryParse(release.Version, out var offered)) throw new InvalidDataException("Annonce de mise à jour invalide.");
        // Only a strictly greater version is offered. An equal or older one gives the up-to-date
        // message, printed with three components.
        return offered > Current
            ? new UpdateCheck(release, $"Version {release.Version} disponible.")
            : new UpdateCheck(null, $"TrackPixel est à jour (version {Current.ToString(3)}).");
    }

    /// <summary>
    /// The installer is kept only if its size and SHA-256 equal the announced ones.
    /// </summary>
    public static async Task<PendingInstaller> Download(SoftwareRelease release)
    {
        // Only an absolute https address is accepted.
        if (!Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var url) || url.Scheme != "https") throw new InvalidDataException("Le programme d’installation doit venir d’une adresse HTTPS.");
        string folder = Path.Combine(Data.Root, "MisesAJour"); Directory.CreateDirectory(folder);
        // The file name joins the announced version with the last segment of the download path.
        string file = Path.Combine(folder, "TrackPixel-" + release.Version + "-" + Path.GetFileName(url.AbsolutePath));
        // Reading headers first lets the body stream to disk without being buffered in memory. The
        // file is closed at the end of this block, before it is hashed.
        using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            using var body = await response.Content.ReadAsStreamAsync();
            using var target = File.Create(file);
            await body.CopyToAsync(target);
        }
        // On a mismatch, the file is deleted and the download throws.
        if (!Matches(file, release))
        {
            File.Delete(file);
            throw new InvalidDataException("Programme d’installation altéré ou incomplet : supprimé.");
        }
        var pending = new PendingInstaller(file, release);
        Data.Save(PendingFile, pending);
        return pending;
    }

    /// <summary>
    /// Starts a pending installer whose file is unchanged, once: the entry is cleared first.
    /// </summary>
    public static void InstallAfterExit()
    {
        var pending = Data.Load<PendingInstaller?>(PendingFile, null);
        if (pending is null) return;
        // The entry is cleared before anything is started, so one recorded installer is started at
        // most once.
        Data.Save<PendingInstaller?>(PendingFile, null);
        // The file is checked again, since it stayed on disk between download and exit.
        if (!File.Exists(pending.Path) || !Matches(pending.Path, pending.Release)) return;
        // UseShellExecute lets the shell open the installer. The returned process handle is only
        // disposed.
        Process.Start(new ProcessStartInfo(pending.Path) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>The file has the announced size and SHA-256.</summary>
    static bool Matches(string file, SoftwareRelease release)
    {
        // Size is checked first, and the hash is computed only when the sizes agree. Both hex
        // strings are lower-cased, so the comparison ignores case.
        if (new FileInfo(file).Length != release.Size) return false;
        using var stream = File.OpenRead(file); using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant() == release.Sha256.ToLowerInvariant();
    }
}

/*
 * Licensing for the app works offline-first: the server signs a JSON payload with RSA, and the
 * client checks it against the embedded public key and a device fingerprint taken from the Windows
 * MachineGuid. Activate sends a key to the licence server, one call at a time, verifies the
 * envelope it gets back and stores it in a file encrypted with DPAPI. IsValid then reads that
 * cache without a network call, rejects a blocked entry or a clock that has moved backwards,
 * re-verifies the signature and moves LastSeen forward. RefreshAtStartup repeats activation with
 * the cached key and falls back to IsValid.
 */
using System.Drawing;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TrackPixel;

/// <summary>
/// LastSeen is the latest UTC time a check passed; Blocked is set when the server answers 401 or
/// 403 for the cached key.
/// </summary>
public record LicenseCache(string Key, LicenseEnvelope Token, DateTimeOffset LastSeen, bool Blocked);

/// <summary>
/// Activation & validation offline-first. Le serveur signe la licence avec sa clé privée ;
/// cette application embarque seulement la clé publique RSA. Le jeton est lié à ce poste.
/// </summary>
public static class SoftwareLicense
{
    private const string PublicKey = "-----BEGIN PUBLIC KEY-----\r\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAvfG1L2jUI8PTzwPv0FmJ\r\n2M58fGH+byO6lxRh9kxVtMLvtuss726A9TrYFJWwELBcjwDBER0Lns+ZyHs/+Lev\r\nJvpLQVGPaJs8RKtABbEMn8m7fRVuaUAmIsQCClbyloAKtsgUfxBR6YVVxYi8g2tN\r\ntL3cof0v1gkA8BTRPWI3B/QmoSwTxjr58Gn6KhD++LZQiMMiwqGd+EP9YamfSPDb\r\nlqtyCTPgBFgpnlfg2FekyB8Rm1hhJ9oTvzAyNZSor7HuAwdEJhqJpp8SV7YI6H/2\r\n8uffmwf2tAAzZ+xNTlPe88avKu3khPmDlWNmkB9DxTrBnQLjDCWJ6paMwhel1SvL\r\nY1lEiZTAgaXAB6ATPq8PRWngQlih2Mh3D0MDyIDftZPRSD9wNG4Nomrne/XIDX22\r\nNj8UFVLg/S9mMclSPakhZCXtQXjt5PGrH0ofbvWkTZO5PyN0bxJKvsnHvJwT9eqJ\r\nPlF8MrKfbRyoyjEt85KShE2kAZotyE6RzHPGQmlDdbE7AgMBAAE=\r\n-----END PUBLIC KEY-----";

    public const string Portal = "https://peldevik.example/trackpixel-v2/login/";
    private static string CacheFile => Path.Combine(Data.Root, "licence.dpapi");
    /// <summary>
    /// A single slot, so a startup refresh and a button click never run activation or write the
    /// cache at the same time.
    /// </summary>
    private static readonly SemaphoreSlim activationGate = new(1, 1);

    /// <summary>Empreinte stable de la machine.</summary>
    public static string DeviceId
    {
        get
        {
            using RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? crypto = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The 64-bit registry view gives a 32-bit process the same MachineGuid as a 64-bit
            // one.
            string? machineId = crypto?.GetValue("MachineGuid") as string;
            if (string.IsNullOrWhiteSpace(machineId))
            {
                throw new IOException("L’identifiant de ce poste Windows est indisponible.");
            }
            // The GUID is trimmed, lowercased and prefixed before hashing, so any casing of the
            // same GUID gives the same 64-character lowercase hex id.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("TrackPixelV2:" + machineId.Trim().ToLowerInvariant()))).ToLowerInvariant();
        }
    }

    /// <summary>
    /// Every rejection surfaces as an exception, not a return value; a null verificationKey selects
    /// the embedded key.
    /// </summary>
    internal static LicenseRights Verify(LicenseEnvelope token, string device, DateTimeOffset now, string? verificationKey = null)
    {
        // The length caps run before base64 decoding, which bounds the work done on oversized
        // input.
        if (token.algorithm != "RS256" || token.payload.Length > 8192 || token.signature.Length > 2048)
        {
            throw new IOException("Licence invalide.");
        }

        byte[] payload = Convert.FromBase64String(token.payload);
        byte[] signature = Convert.FromBase64String(token.signature);
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem((verificationKey ?? PublicKey).AsSpan());
        // The signature covers the raw payload bytes, so the JSON is parsed only after it
        // verifies.
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new IOException("Signature de licence invalide.");
        }

        LicenseRights rights = JsonSerializer.Deserialize<LicenseRights>(payload) ?? throw new IOException("Licence illisible.");
        // Issued may be up to five minutes ahead of now to allow clock skew: with now at 700 s,
        // issued 1000 passes (1000 is not greater than 1000) but 1001 fails; expires must lie
        // after both now and issued.
        if (rights.product != "TrackPixelV2" || rights.device != device || rights.licenseId <= 0 || rights.seats is < 1 or > 100 ||
            rights.expires <= now.ToUnixTimeSeconds() || rights.issued > now.AddMinutes(5).ToUnixTimeSeconds() || rights.expires <= rights.issued)
        {
            throw new IOException("Licence expirée ou attribuée à un autre ordinateur.");
        }
        return rights;
    }

    private static LicenseCache? Load()
    {
        if (!File.Exists(CacheFile)) return null;
        byte[] encrypted = File.ReadAllBytes(CacheFile);
        // The CurrentUser scope means another Windows account cannot decrypt the file; Unprotect
        // then throws, and the callers catch it.
        byte[] json = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<LicenseCache>(json);
    }

    private static void Save(LicenseCache cache)
    {
        byte[] encrypted = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(cache), null, DataProtectionScope.CurrentUser);
        string temporary = CacheFile + ".tmp";
        // Writing to a temporary file and then moving it over the old one leaves the previous
        // cache intact if the write fails.
        File.WriteAllBytes(temporary, encrypted);
        File.Move(temporary, CacheFile, true);
    }

    public static bool IsValid(out string message)
    {
        try
        {
            LicenseCache? cache = Load();
            if (cache is null) { message = "Licence à activer — ouvrez le menu Licence."; return false; }
            if (cache.Blocked) { message = "Licence ou poste suspendu. Contactez Peldevik."; return false; }
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Five minutes of tolerance: with LastSeen at 12:00, a clock reading 11:56 passes,
            // while 11:54 is rejected.
            if (now.AddMinutes(5) < cache.LastSeen)
            {
                message = "L’horloge du PC a reculé. Corrigez-la puis réactivez votre licence en ligne.";
                return false;
            }
            LicenseRights rights = Verify(cache.Token, DeviceId, now);
            // LastSeen only ever moves forward, so a slightly slow clock does not pull it back.
            Save(cache with { LastSeen = now > cache.LastSeen ? now : cache.LastSeen });
            message = $"Licence active jusqu’au {DateTimeOffset.FromUnixTimeSeconds(rights.expires).LocalDateTime:dd/MM/yyyy} • {rights.seats} postes autorisés";
            return true;
        }
        catch
        {
            // Reached on any failure, whether DPAPI, JSON, base64 or Verify.
            message = "Licence absente, expirée ou illisible. Réactivez-la en ligne.";
            return false;
        }
    }

    public static async Task<string> Activate(string key)
    {
        await activationGate.WaitAsync();
        // The gate is released in finally, so a failed activation does not lock out later calls.
        try { return await ActivateCore(key); }
        finally { activationGate.Release(); }
    }

    private static async Task<string> ActivateCore(string key)
    {
        // Normalising first lets a lowercase or padded paste match the pattern: TP2- followed by
        // exactly 40 hex characters.
        key = key.Trim().ToUpperInvariant();
        if (!Regex.IsMatch(key, @"^TP2-[A-F0-9]{40}$"))
        {
            throw new IOException("Copiez la clé TP2 complète depuis votre espace client.");
        }
        using HttpClientHandler handler = new() { AllowAutoRedirect = false };
        using HttpClient client = new(handler) { Timeout = TimeSpan.FromSeconds(8) };
        using HttpRequestMessage request = new(HttpMethod.Post, "https://peldevik.example/trackpixel-v2/login/api.php");
        // The key itself is the bearer credential; with redirects disabled, a 3xx reply ends in
        // the "unavailable" branch below.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        request.Content = new StringContent(JsonSerializer.Serialize(new { device = DeviceId, machine = Environment.MachineName }), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            LicenseCache? cached = Load();
            // Only a cache holding the same key is marked blocked, so a mistyped key cannot
            // suspend a working licence.
            if (cached is not null && cached.Key == key) Save(cached with { Blocked = true });
            throw new IOException("Licence expirée, suspendue ou poste révoqué. Contactez Peldevik.");
        }
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            throw new IOException("Tous les postes autorisés sont déjà activés. Demandez un transfert à Peldevik.");
        }
        if (!response.IsSuccessStatusCode) throw new IOException("Le serveur de licences est indisponible. Réessayez plus tard.");
        using Stream stream = await response.Content.ReadAsStreamAsync();
        using MemoryStream responseBuffer = new();
        // The headers were read with ResponseHeadersRead, so the body is read here in 4 KB chunks
        // under its own eight-second limit.
        byte[] chunk = new byte[4096];
        using CancellationTokenSource readTimeout = new(TimeSpan.FromSeconds(8));
        int read;
        while ((read = await stream.ReadAsync(chunk, readTimeout.Token)) > 0)
        {
            // The body is capped at 16 KB: with 16000 bytes already buffered, a further 4096-byte
            // chunk makes 20096, which throws.
            if (responseBuffer.Length + read > 16384) throw new IOException("Réponse de licence invalide.");
            responseBuffer.Write(chunk, 0, read);
        }
        LicenseEnvelope envelope = JsonSerializer.Deserialize<LicenseEnvelope>(responseBuffer.ToArray())
            ?? throw new IOException("Réponse de licence invalide.");
        // Verification happens before Save, so an envelope that fails never replaces the stored
        // licence.
        Verify(envelope, DeviceId, DateTimeOffset.UtcNow);
        Save(new LicenseCache(key, envelope, DateTimeOffset.UtcNow, false));
        // The returned text is built by IsValid from the cache just saved; its true or false
        // result is not used.
        IsValid(out string message);
        return message;
    }

    /// <summary>
    /// Revalide en ligne au démarrage la licence déjà enregistrée ; une révocation
    /// suspend alors le poste.
    /// </summary>
    public static async Task<string> RefreshAtStartup()
    {
        try
        {
            LicenseCache? cache = Load();
            if (cache is not null)
            {
                // Going through Activate keeps the gate; a 401 or 403 reply marks the cache
                // Blocked, and IsValid then reports the suspension.
                return await Activate(cache.Key);
            }
        }
        catch
        {
            // Serveur injoignable ou cache illisible : on retombe sur la vérification locale.
        }
        // Reached when there is no cache or when the online refresh threw.
        IsValid(out string message);
        return message;
    }
}

public sealed class SoftwareLicenseWindow : LocalizedForm
{
    public SoftwareLicenseWindow()
    {
        Text = "TrackPixel V2 — Licence";
        Size = new Size(650, 390);
        MinimumSize = Size; StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10);
        BackColor = Color.FromArgb(17, 27, 36); ForeColor = Color.White;
        FlowLayoutPanel panel = new() { Dock = DockStyle.Fill, Padding = new Padding(20), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        Controls.Add(panel);
        // The label opens with the current state as IsValid reports it.
        SoftwareLicense.IsValid(out string current);
        Label status = new() { Text = current, AutoSize = true, MaximumSize = new Size(580, 0) };
        TextBox key = new() { Width = 570, PlaceholderText = "TP2-… — clé personnelle de votre espace client", UseSystemPasswordChar = true };
        Button activate = new() { Text = "Activer / renouveler ce poste", AutoSize = true, BackColor = Color.Teal, ForeColor = Color.White };
        LinkLabel portal = new() { Text = "Ouvrir mon espace client Peldevik", AutoSize = true, LinkColor = Color.Cyan };
        portal.LinkClicked += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SoftwareLicense.Portal) { UseShellExecute = true });
        panel.Controls.AddRange(new Control[]
        {
            status, new Label { Text = "Clé d’activation", AutoSize = true, Margin = new Padding(0, 20, 0, 0) }, key, activate, portal,
            new Label { AutoSize = true, MaximumSize = new Size(570, 0), Text = "Internet est nécessaire pour activer ou renouveler. La licence reste ensuite valable hors ligne jusqu’à son échéance. Les photos existantes restent consultables et exportables sans licence active." }
        });
        // The button stays disabled while the request runs, which prevents duplicate submissions;
        // on success, DialogResult OK closes the dialog.
        activate.Click += async (_, _) =>
        {
            activate.Enabled = false;
            try { status.Text = await SoftwareLicense.Activate(key.Text); DialogResult = DialogResult.OK; }
            catch (Exception exc) { status.Text = exc is IOException ? exc.Message : "Connexion indisponible. Vérifiez Internet et réessayez."; }
            finally { activate.Enabled = true; }
        };
        // Pressing Enter in the key box starts activation.
        AcceptButton = activate;
    }
}

// Stand-in for the Peldevik server, which can't be had here: the community learning API that
// CommunityClient calls, the licence endpoint (which always refuses) and the update feed.
// Usage: dotnet run -- --cert C.pem --key K.pem --admin-key A --client-key B [--data DIR] [--updates DIR]
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
string data = options.GetValueOrDefault("data", Path.Combine(Path.GetTempPath(), "peldevik"));
string? updates = options.GetValueOrDefault("updates");
Directory.CreateDirectory(data);
var roles = new Dictionary<string, string> { [options["admin-key"]] = "admin", [options["client-key"]] = "client" };

// The server's own P-256 signing key, kept across restarts so clients keep trusting it.
using var signing = ECDsa.Create(ECCurve.NamedCurves.nistP256);
string keyFile = Path.Combine(data, "signing-key.pem");
if (File.Exists(keyFile)) signing.ImportFromPem(File.ReadAllText(keyFile));
else File.WriteAllText(keyFile, signing.ExportECPrivateKeyPem());
string publicKey = signing.ExportSubjectPublicKeyInfoPem();

var samples = new ConcurrentDictionary<string, Sample>();
object gate = new();
SignedModel? published = null;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
// Names go out as written (Role, ImageBase64, …): the client reads some of them case-sensitively.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(options.GetValueOrDefault("port", "443")),
    l => l.UseHttps(X509Certificate2.CreateFromPemFile(options["cert"], options["key"]))));
var app = builder.Build();
var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

app.MapMethods("/trackpixel-v2/api/index.php", ["GET", "POST"], async (HttpContext http) =>
{
    string route = http.Request.Query["route"].ToString();
    if (route == "info") return Results.Json(new { Name = "Peldevik (stand-in)", PublicKeyPem = publicKey });
    string bearer = http.Request.Headers.Authorization.ToString();
    string? role = bearer.StartsWith("Bearer ") ? roles.GetValueOrDefault(bearer[7..]) : null;
    if (role is null) return Results.StatusCode(401);
    if (route.StartsWith("admin/") && role != "admin") return Results.StatusCode(403);
    switch (route)
    {
        case "v1/status": return Results.Json(new { Role = role });
        case "v1/samples":
        {
            var s = await http.Request.ReadFromJsonAsync<Submission>(json);
            if (s is null || !Regex.IsMatch(s.Id ?? "", "^[a-f0-9]{64}$") || !Regex.IsMatch(s.Number ?? "", "^[0-9]{1,4}$")) return Results.BadRequest();
            if (Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(s.ImageBase64))).ToLowerInvariant() != s.Id) return Results.BadRequest();
            lock (gate)
            {
                if (samples.TryGetValue(s.Id, out var known) && known.Submission.Number != s.Number) return Results.StatusCode(409);
                samples.TryAdd(s.Id, new Sample(s, "pending"));
            }
            return Results.Json(new { Status = samples[s.Id].State });
        }
        case "v1/model": return published is null ? Results.NotFound() : Results.Json(published);
        case "admin/samples": return Results.Json(samples.Values.Where(x => x.State == "pending").Select(x => new { x.Submission.Id, x.Submission.Number, x.Submission.Discipline }));
        case "admin/image":
            return samples.TryGetValue(http.Request.Query["id"].ToString(), out var image) ? Results.Json(new { image.Submission.ImageBase64 }) : Results.NotFound();
        case "admin/review":
        {
            var review = await http.Request.ReadFromJsonAsync<Review>(json);
            if (review is null || !samples.TryGetValue(review.Id, out var sample)) return Results.NotFound();
            samples[review.Id] = sample with { State = review.Accepted ? "accepted" : "rejected" };
            return Results.Json(new { Status = samples[review.Id].State });
        }
        case "admin/dataset" or "admin/learning-dataset":
        {
            int offset = int.TryParse(http.Request.Query["offset"], out var o) ? Math.Max(0, o) : 0;
            return Results.Json(samples.Values.Where(x => x.State == "accepted").OrderBy(x => x.Submission.Id, StringComparer.Ordinal).Skip(offset).Take(10).Select(x => x.Submission));
        }
        case "admin/model":
        {
            using var body = new MemoryStream();
            await http.Request.Body.CopyToAsync(body);
            var payload = body.ToArray();
            using (var document = JsonDocument.Parse(payload)) if (!document.RootElement.TryGetProperty("Weights", out _)) return Results.BadRequest();
            published = new SignedModel(Convert.ToBase64String(payload), Convert.ToBase64String(signing.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
            return Results.Json(new { Status = "published" });
        }
        default: return Results.NotFound();
    }
});

// The licence server is not rebuilt: every activation is refused.
app.MapPost("/trackpixel-v2/login/api.php", () => Results.StatusCode(403));

// Update feed: the newest "TrackPixel-Setup-<version>.<extension>" file of the updates folder.
(FileInfo File, Version Version)? Newest() => updates is null || !Directory.Exists(updates) ? null :
    new DirectoryInfo(updates).GetFiles("TrackPixel-Setup-*").Select(f => (File: f, Match: Regex.Match(f.Name, @"^TrackPixel-Setup-(\d+\.\d+\.\d+)\.")))
        .Where(x => x.Match.Success).Select(x => (x.File, Version.Parse(x.Match.Groups[1].Value))).OrderByDescending(x => x.Item2).Cast<(FileInfo, Version)?>().FirstOrDefault();
app.MapGet("/trackpixel-v2/updates/latest.json", () => Newest() is not { } newest ? Results.NotFound() : Results.Json(new
{
    Schema = 1, Version = newest.Version.ToString(3), DownloadUrl = "https://peldevik.example/trackpixel-v2/updates/" + newest.File.Name,
    Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(newest.File.FullName))).ToLowerInvariant(), Size = newest.File.Length,
    Notes = "TrackPixel " + newest.Version.ToString(3)
}));
app.MapGet("/trackpixel-v2/updates/{name}", (string name) => updates is not null && Regex.IsMatch(name, @"^TrackPixel-Setup-[0-9.]+\.[A-Za-z0-9]+$") && File.Exists(Path.Combine(updates, name))
    ? Results.File(Path.Combine(updates, name), "application/octet-stream") : Results.NotFound());

app.Run();

record Submission(string Id, string Number, string Discipline, string EventGroup, string ImageBase64);
record Sample(Submission Submission, string State);
record Review(string Id, bool Accepted);
record SignedModel(string PayloadBase64, string SignatureBase64);

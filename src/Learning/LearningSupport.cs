/*
 * Holds the shared constants and checks for trained race models that arrive as signed envelopes.
 * Verify decodes the base64 payload and bounds its size. It then checks an ECDSA signature over
 * the raw bytes with the given PEM public key, and only after that parses the JSON and runs
 * CheckModel, so unsigned bytes are never deserialized.
 */
using OpenCvSharp;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TrackPixel.Learning;

public record CommunityInfo(string Name, string PublicKeyPem);
public static class Contract
{
    public const int Features = 208;
    public static readonly string[] Disciplines = { "Quad", "Moto", "Karting", "Cyclisme", "Automobile", "Autre course" };
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Produces lowercase hex, the only form IsHash accepts; SHA-256 yields 32 bytes, hence 64
    /// characters.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    public static string HashText(string text) => Hash(Encoding.UTF8.GetBytes(text));
    /// <summary>
    /// A null argument becomes the empty string, so it fails the match rather than throwing.
    /// </summary>
    public static bool IsHash(string text) => Regex.IsMatch(text ?? "", "^[a-f0-9]{64}$");
    public static void CheckModel(RaceModel m)
    {
        // Requires ten weight rows of Features + 1 = 209 values each, with every value finite and
        // within ±100.
        if (m.Schema is not 1 || m.Algorithm != "TP-HOG-SOFTMAX-1" || !Guid.TryParse(m.Id, out _) || m.Weights.Length != 10 || m.Weights.Any(w => w.Length != Features + 1 || w.Any(x => !float.IsFinite(x) || Math.Abs(x) > 100f))) throw new InvalidDataException("Format de modèle incompatible.");
        ModelReport report = m.Report;
        // Each hash list must be exactly as long as its image count, so 3 training images need 3
        // valid hashes.
        if (report.TrainingImages is < 0 or > 100000 || report.TestImages is < 0 or > 100000 || !double.IsFinite(report.CandidateAccuracy) || !double.IsFinite(report.BaselineAccuracy) || report.CandidateAccuracy is < 0 or > 1 || report.BaselineAccuracy is < 0 or > 1 || report.TrainingHashes.Length != report.TrainingImages || report.TestHashes.Length != report.TestImages || report.TrainingHashes.Any(h => !IsHash(h)) || report.TestHashes.Any(h => !IsHash(h))) throw new InvalidDataException("Rapport de validation invalide.");
    }
    public static RaceModel Verify(SignedModel envelope, string publicKey)
    {
        byte[] payload = Convert.FromBase64String(envelope.PayloadBase64);
        // The size limit is applied before the signature check.
        if (payload.Length > 2_000_000) throw new InvalidDataException("Modèle trop volumineux.");
        using ECDsa key = ECDsa.Create();
        key.ImportFromPem(publicKey);
        if (!key.VerifyData(payload, Convert.FromBase64String(envelope.SignatureBase64), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) throw new InvalidDataException("Signature du modèle invalide.");
        RaceModel m = JsonSerializer.Deserialize<RaceModel>(payload, Json) ?? throw new InvalidDataException();
        CheckModel(m);
        if (!m.Report.Eligible) throw new InvalidDataException("Modèle sans validation suffisante.");
        return m;
    }
}

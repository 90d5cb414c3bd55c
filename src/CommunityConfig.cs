/*
 * Immutable community endpoint settings; positional defaults leave consent off and automatic on.
 */
namespace TrackPixel;

public record CommunityConfig(
    string Endpoint = "https://community.example/trackpixel-v2/api/index.php",
    string EncryptedToken = "",
    string PublicKeyPem = "",
    bool Consent = false,
    bool Automatic = true);

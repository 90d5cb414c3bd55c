using System.Text;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using TrackPixel;

namespace TrackPixel.Tests;

public class LicenseTests
{
    [Fact]
    public async Task AWellFormedKeyIsRefusedByTheServerAndLeavesNoLicence()
    {
        using var data = new TemporaryData();
        // Mono's registry has no MachineGuid; this machine is given one so the request can be made.
        using var crypto = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography");
        bool added = crypto.GetValue("MachineGuid") is null;
        if (added) crypto.SetValue("MachineGuid", Guid.NewGuid().ToString());
        try
        {
            var refused = await Assert.ThrowsAsync<IOException>(() => SoftwareLicense.Activate("tp2-" + new string('a', 40)));
            Assert.Equal("Licence expirée, suspendue ou poste révoqué. Contactez Peldevik.", refused.Message);
            Assert.False(SoftwareLicense.IsValid(out var message));
            Assert.Equal("Licence à activer — ouvrez le menu Licence.", message);
        }
        finally { if (added) crypto.DeleteValue("MachineGuid"); }
    }

    [Fact]
    public async Task AMalformedKeyIsRefusedBeforeAnyRequest()
    {
        using var data = new TemporaryData();
        var refused = await Assert.ThrowsAsync<IOException>(() => SoftwareLicense.Activate("TP2-1234"));
        Assert.Equal("Copiez la clé TP2 complète depuis votre espace client.", refused.Message);
    }

    static readonly AsymmetricCipherKeyPair Keys = Generate();
    static AsymmetricCipherKeyPair Generate()
    {
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        return generator.GenerateKeyPair();
    }

    static string PublicPem()
    {
        using var text = new StringWriter();
        var writer = new PemWriter(text); writer.WriteObject(Keys.Public); writer.Writer.Flush();
        return text.ToString();
    }

    static LicenseEnvelope Sign(LicenseRights rights, bool tamper = false)
    {
        byte[] payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(rights);
        var signer = SignerUtilities.GetSigner("SHA256withRSA");
        signer.Init(true, Keys.Private); signer.BlockUpdate(payload, 0, payload.Length);
        byte[] signature = signer.GenerateSignature();
        if (tamper) payload[payload.Length - 2] ^= 1;
        return new LicenseEnvelope(Convert.ToBase64String(payload), Convert.ToBase64String(signature), "RS256");
    }

    [Fact]
    public void VerifyAcceptsASignedLicenceForThisDeviceAndRefusesEveryOther()
    {
        var now = DateTimeOffset.UtcNow;
        long issued = now.AddDays(-1).ToUnixTimeSeconds(), expires = now.AddDays(30).ToUnixTimeSeconds();
        var good = new LicenseRights("TrackPixelV2", 7, "device-a", 2, issued, expires);
        Assert.Equal(2, SoftwareLicense.Verify(Sign(good), "device-a", now, PublicPem()).seats);
        Assert.Throws<IOException>(() => SoftwareLicense.Verify(Sign(good), "device-b", now, PublicPem()));
        Assert.Throws<IOException>(() => SoftwareLicense.Verify(Sign(good with { expires = now.AddMinutes(-1).ToUnixTimeSeconds() }), "device-a", now, PublicPem()));
        Assert.Throws<IOException>(() => SoftwareLicense.Verify(Sign(good with { issued = now.AddHours(1).ToUnixTimeSeconds() }), "device-a", now, PublicPem()));
        var forged = Assert.Throws<IOException>(() => SoftwareLicense.Verify(Sign(good, tamper: true), "device-a", now, PublicPem()));
        Assert.Equal("Signature de licence invalide.", forged.Message);
        Assert.Throws<IOException>(() => SoftwareLicense.Verify(Sign(good), "device-a", now));
    }
}

/*
 * Tests of the community exchange against the Peldevik server at TemporaryData.Endpoint, using a
 * client key and an admin key. Each installation is a fresh TemporaryData folder trusted and
 * configured for one key, so installations made one after another share only what the server
 * holds. The cases follow a crop from upload through admin review and import to a signed model a
 * client downloads and verifies, a conflicting annotation from a second installation, and
 * automatic learning sending crops.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using TrackPixel;
using TrackPixel.Learning;

namespace TrackPixel.Tests;

public class CommunityTests
{
    /// <summary>One installation: its own data folder, connected with the given key.</summary>
    static async Task<TemporaryData> Installation(string key)
    {
        var data = new TemporaryData();
        // Trust returns the server's public key, which Configure stores so later model signatures
        // are checked against it.
        var info = await CommunityClient.Trust(TemporaryData.Endpoint, key);
        CommunityClient.Configure(TemporaryData.Endpoint, key, info.PublicKeyPem, true);
        return data;
    }

    /// <summary>A shared crop of a photo no other run drew.</summary>
    static RaceSample Crop(TemporaryData data, string number, Guid? seed = null)
    {
        using var photo = TemporaryData.Plate(number, 400, 240);
        // The drawn GUID makes the picture, and so the sample Id, differ from run to run; giving
        // two installations the same seed gives them the same picture and Id.
        using (var g = Graphics.FromImage(photo)) g.DrawString((seed ?? Guid.NewGuid()).ToString("N"), SystemFonts.DefaultFont, Brushes.White, 4, 4);
        string path = data.Save(photo, Guid.NewGuid().ToString("N") + ".png");
        return DigitLearning.Add(path, new Zone(0, 0, .9f, .9f), number, "Moto", "séance " + number, true);
    }

    static RaceModel EligibleModel()
    {
        // Hash lists of 20 and 10 entries, matching the report's first two numbers, each built
        // from a fresh GUID so no run repeats another.
        string[] Hashes(int n) => Enumerable.Range(0, n).Select(i => Contract.HashText(Guid.NewGuid() + ":" + i)).ToArray();
        var report = new ModelReport(20, 10, 0, .5, .95, ["A"], ["B"], Hashes(20), Hashes(10));
        return new RaceModel(1, Guid.NewGuid().ToString(), DateTimeOffset.UtcNow, Enumerable.Range(0, 10).Select(_ => new float[209]).ToArray(), report);
    }

    [Fact]
    public async Task ASharedCropIsReviewedImportedAndASignedModelReachesTheClient()
    {
        RaceSample shared;
        using (var client = await Installation(TemporaryData.ClientKey))
        {
            shared = Crop(client, "318");
            // The client sends its one crop and has none left pending, but listing pending crops
            // needs the admin key.
            Assert.Equal(1, await CommunityClient.Upload(default));
            Assert.Equal(0, CommunityClient.PendingCount());
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => CommunityClient.Pending(default));
            Assert.Equal("Cette opération nécessite une clé administrateur Peldevik.", refused.Message);
        }
        var model = EligibleModel();
        using (var admin = await Installation(TemporaryData.AdminKey))
        {
            Assert.Equal("admin", await CommunityClient.Role(default));
            var pending = (await CommunityClient.Pending(default)).Single(p => p.Id == shared.Id);
            Assert.Equal(shared.Id, Contract.Hash(await CommunityClient.PendingImage(pending, default)));
            await CommunityClient.Review(shared.Id, true, default);
            // At least one, since the server may also return crops accepted by other tests while
            // it runs.
            Assert.True(await CommunityClient.ImportApproved(default) >= 1);
            var imported = DigitLearning.Samples().Single(s => s.Id == shared.Id);
            Assert.Equal("318", imported.Number);
            Assert.StartsWith("communauté:", imported.Session);
            await CommunityClient.Publish(model, default);
        }
        using (var client = await Installation(TemporaryData.ClientKey))
        {
            Assert.Equal(model.Id, (await CommunityClient.Download(default)).Id);
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", TemporaryData.ClientKey);
            var signed = JsonSerializer.Deserialize<SignedModel>(await http.GetStringAsync(TemporaryData.Endpoint + "?route=v1/model"), Contract.Json)!;
            var key = CommunityClient.Config().PublicKeyPem;
            Assert.Equal(model.Id, Contract.Verify(signed, key).Id);
            var payload = Convert.FromBase64String(signed.PayloadBase64);
            // Flipping the lowest bit of the middle byte (byte 500 of a 1000-byte payload) must
            // make verification fail with the message checked below.
            payload[payload.Length / 2] ^= 1;
            var tampered = Assert.Throws<InvalidDataException>(() => Contract.Verify(signed with { PayloadBase64 = Convert.ToBase64String(payload) }, key));
            Assert.Equal("Signature du modèle invalide.", tampered.Message);
        }
    }

    [Fact]
    public async Task AConflictIsReportedAfterTheOtherCropsAreSent()
    {
        var seed = Guid.NewGuid();
        using (var first = await Installation(TemporaryData.ClientKey))
        {
            Crop(first, "41", seed);
            Assert.Equal(1, await CommunityClient.Upload(default));
        }
        using var second = await Installation(TemporaryData.ClientKey);
        var contradicting = Crop(second, "41", seed);
        DigitLearning.SaveSamples([contradicting with { Number = "47" }]);
        Crop(second, "52");
        // The relabelled crop keeps the Id of the first installation's crop 41 but says 47, which
        // raises the conflict; crop 52 is still sent, leaving exactly one pending.
        var conflict = await Assert.ThrowsAsync<InvalidOperationException>(() => CommunityClient.Upload(default));
        Assert.StartsWith("Une annotation contredit celle d’une autre installation.", conflict.Message);
        Assert.Equal(1, CommunityClient.PendingCount());
    }

    [Fact]
    public async Task AutomaticLearningSendsSharedCropsWhileIdle()
    {
        using var client = await Installation(TemporaryData.ClientKey);
        Crop(client, "905");
        using var learning = new AutomaticLearning();
        // Tick gets a condition that is always true; afterwards nothing is pending, so the crop
        // was sent.
        await learning.Tick(() => true);
        Assert.Equal(0, CommunityClient.PendingCount());
    }
}

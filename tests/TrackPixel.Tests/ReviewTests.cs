using System.Drawing.Imaging;
using TrackPixel;

namespace TrackPixel.Tests;

public class ReviewTests
{
    /// <summary>A captured passage with a two-frame sequence, as the capture path leaves it.</summary>
    static async Task<(List<Passage> Passages, Passage Passage, SequenceManifest Manifest)> Captured()
    {
        string id = Guid.NewGuid().ToString("N"), photo = Path.Combine(Data.Photos, id + ".jpg");
        using var video = new VideoFrames();
        var frames = new[] { "7", "8" }.Select((n, i) =>
        {
            using var b = TemporaryData.Plate(n, 320, 180); using var s = new MemoryStream(); b.Save(s, ImageFormat.Jpeg);
            return new VideoFrame(i + 1, DateTimeOffset.Now.AddSeconds(i), s.ToArray());
        }).ToArray();
        foreach (var f in frames) video.Add(f);
        File.WriteAllBytes(photo, frames[0].Jpeg);
        var passages = new List<Passage> { new(id, frames[0].Time, "À vérifier", photo, "auto-detect") };
        Data.Save("passages.json", passages);
        await PassageSequence.Capture(id, video, frames[0], 0, 1);
        return (passages, passages[0], PassageSequence.Load(id)!);
    }

    [Fact]
    public async Task ValidatingWithAChosenFrameReplacesThePhotoAndClosesTheSequence()
    {
        using var data = new TemporaryData();
        var (passages, passage, manifest) = await Captured();
        var chosen = manifest.Frames[1];
        byte[] before = File.ReadAllBytes(passage.Photo);
        var validated = PassageSequence.Validate(passages, passage.Id, chosen, "8", "Validé manuellement");
        Assert.Equal(("8", chosen.Time, passage.Time), (validated.Number, validated.Time, validated.DetectedAt!.Value));
        Assert.NotEqual(before, File.ReadAllBytes(passage.Photo));
        Assert.False(Directory.Exists(Path.Combine(data.Root, "Sequences", passage.Id)));
        Assert.Equal("8", Data.Load("passages.json", new List<Passage>()).Single().Number);
    }

    [Fact]
    public async Task ValidatingWithoutAFrameKeepsThePhotoAndANonNumberKeepsTheSequence()
    {
        using var data = new TemporaryData();
        var (passages, passage, _) = await Captured();
        byte[] before = File.ReadAllBytes(passage.Photo);
        PassageSequence.Validate(passages, passage.Id, null, "illisible", "Validé manuellement");
        Assert.NotNull(PassageSequence.Load(passage.Id));
        PassageSequence.Validate(passages, passage.Id, null, "7", "Validé manuellement");
        Assert.Equal(before, File.ReadAllBytes(passage.Photo));
        Assert.Null(PassageSequence.Load(passage.Id));
    }

    [Fact]
    public async Task DeletingRemovesThePhotoAndEntryButRefusesAPhotoOutsideTheCaptures()
    {
        using var data = new TemporaryData();
        var (passages, passage, _) = await Captured();
        Assert.True(PassageDeletion.Delete(passages, passage.Id));
        PassageSequence.Discard(passage.Id);
        Assert.False(File.Exists(passage.Photo));
        Assert.Empty(Data.Load("passages.json", new List<Passage>()));
        Assert.Null(PassageSequence.Load(passage.Id));
        string outside = Path.Combine(data.Root, "elsewhere.jpg"); File.WriteAllText(outside, "x");
        passages.Add(passage with { Photo = outside });
        var refused = Assert.Throws<IOException>(() => PassageDeletion.Delete(passages, passage.Id));
        Assert.Equal("Cette photo se trouve hors du dossier des captures. Suppression refusée.", refused.Message);
        Assert.True(File.Exists(outside));
    }
}

using System.Drawing.Imaging;
using TrackPixel;

namespace TrackPixel.Tests;

public class CameraTests
{
    /// <summary>
    /// Shared settings, varied per test through with-expressions (KeepSequence, AutoValidate,
    /// Address, Kind) and always saved before a MainWindow is constructed.
    /// </summary>
    static readonly Settings Capture = new("", "Axis (adresse IP)", "", 0.5, 0, null, true, false, 0, null, 0, 0, true, 1, 2, false);

    /// <summary>
    /// The index is what manifest.Frames reports later, and the passage photo is compared byte for
    /// byte with this Jpeg array.
    /// </summary>
    static VideoFrame Frame(long index, Bitmap picture)
    {
        using var stream = new MemoryStream();
        picture.Save(stream, ImageFormat.Jpeg);
        return new VideoFrame(index, DateTimeOffset.Now, stream.ToArray());
    }

    /// <summary>
    /// Up to 300 probes 100 ms apart, about 30 seconds, returning the first non-null value or
    /// throwing TimeoutException.
    /// </summary>
    static async Task<T> Eventually<T>(Func<T?> probe) where T : class
    {
        for (int i = 0; i < 300; i++) { if (probe() is { } value) return value; await Task.Delay(100); }
        throw new TimeoutException();
    }

    [Fact]
    public async Task MotionCapturesAPassageWithItsPhotoAndSequence()
    {
        using var data = new TemporaryData();
        Data.Save("camera.json", Capture);
        using var window = new MainWindow(["--localization-test"], null);
        using var video = new VideoFrames();
        window.Attach(video);
        using var empty = new Bitmap(640, 360); using (var g = Graphics.FromImage(empty)) g.Clear(Color.DarkSlateGray);
        using var plate = TemporaryData.Plate("242", 640, 360);
        var frames = new[] { Frame(1, empty), Frame(2, empty), Frame(3, plate), Frame(4, plate), Frame(5, plate) };
        video.Add(frames[0]); Assert.Null(await window.Observe(frames[0]));
        video.Add(frames[1]); Assert.Null(await window.Observe(frames[1]));
        video.Add(frames[2]);
        // Frame 3 is the first that differs from the two empty frames, so it yields the passage,
        // stamped with that frame's time.
        var passage = await window.Observe(frames[2]);
        Assert.NotNull(passage);
        Assert.Equal("auto-detect", passage!.Trigger);
        Assert.Equal(frames[2].Time, passage.DetectedAt);
        Assert.Equal(frames[2].Jpeg, File.ReadAllBytes(Path.Combine(Data.Photos, passage.Id + ".jpg")));
        Assert.Equal(passage.Id, Assert.Single(Data.Load("passages.json", new List<Passage>())).Id);
        // A plate frame following a plate frame gives no second passage.
        video.Add(frames[3]); Assert.Null(await window.Observe(frames[3]));
        video.Add(frames[4]);
        // Polled because the manifest may not be written yet when Observe returns.
        var manifest = await Eventually(() => PassageSequence.Load(passage.Id));
        Assert.Equal(3, manifest.Trigger);
        // Trigger index 3, with one frame before it (2) and two after it (4, 5).
        Assert.Equal(new long[] { 2, 3, 4, 5 }, manifest.Frames.Select(f => f.Index).ToArray());
        Assert.All(manifest.Frames, f => Assert.True(File.Exists(PassageSequence.PathOf(passage.Id, f))));
    }

    [Fact]
    public async Task AgreeingFramesValidateTheNumberAndADisagreeingOneDoesNot()
    {
        using var data = new TemporaryData();
        Data.Save("camera.json", Capture with { AutoValidate = true, KeepSequence = false });
        using var window = new MainWindow(["--localization-test"], null);
        using var video = new VideoFrames();
        // Frame indices are 100 × count + position: the three-frame sequence uses 300–302 and the
        // four-frame one 400–403, so they never collide in the shared buffer.
        async Task<string> Sequence(params string[] numbers)
        {
            string id = Guid.NewGuid().ToString("N"), photo = Path.Combine(Data.Photos, id + ".jpg");
            var frames = numbers.Select((n, i) => { using var b = TemporaryData.Plate(n, 640, 360); return Frame(100 * numbers.Length + i, b); }).ToArray();
            File.WriteAllBytes(photo, frames[0].Jpeg);
            var passages = Data.Load("passages.json", new List<Passage>());
            passages.Add(new Passage(id, DateTimeOffset.Now, "À vérifier", photo, "auto-detect"));
            Data.Save("passages.json", passages);
            foreach (var f in frames) video.Add(f);
            await PassageSequence.Capture(id, video, frames[0], 0, numbers.Length - 1, true);
            return id;
        }
        string agreeing = await Sequence("242", "242", "242"), disagreeing = await Sequence("242", "242", "242", "517");
        // The window reads the passages the test wrote once it is built again.
        using var reviewing = new MainWindow(["--localization-test"], null);
        // Agreement sets the number and removes the sequence; disagreement returns null, keeps the
        // sequence and leaves the passage "À vérifier".
        var validated = await reviewing.ValidateSequence(agreeing);
        Assert.Equal("242", validated!.Number);
        Assert.Null(PassageSequence.Load(agreeing));
        Assert.Null(await reviewing.ValidateSequence(disagreeing));
        Assert.NotNull(PassageSequence.Load(disagreeing));
        Assert.Equal("À vérifier", Data.Load("passages.json", new List<Passage>()).Single(p => p.Id == disagreeing).Number);
    }

    [Fact]
    public async Task APhotoThatCannotBeWrittenIsToldInTheStatusLineWhileConnected()
    {
        using var data = new TemporaryData();
        Data.Save("camera.json", Capture with { KeepSequence = false });
        using var window = new MainWindow(["--localization-test"], null);
        // Done after the window is built: a plain file now takes the photos folder's path, so
        // writing a photo fails.
        Directory.Delete(Data.Photos, true); File.WriteAllText(Data.Photos, "");
        using var video = new VideoFrames();
        window.Attach(video);
        using var empty = new Bitmap(640, 360); using (var g = Graphics.FromImage(empty)) g.Clear(Color.DarkSlateGray);
        using var plate = TemporaryData.Plate("242", 640, 360);
        Assert.Null(await window.Observe(Frame(1, empty)));
        Assert.Null(await window.Observe(Frame(2, empty)));
        // The plate frame gives no passage because its photo cannot be saved; the error goes to
        // the window's single Label.
        Assert.Null(await window.Observe(Frame(3, plate)));
        var status = window.Controls.OfType<Label>().Single().Text;
        Assert.Contains(Data.Photos, status);
        Assert.DoesNotContain("Caméra connectée", status);
    }

    /// <summary>Needs the camera stand-in streaming on loopback: stubs/camera.sh http.</summary>
    [Fact]
    public async Task ConnectedStandInCameraDeliversFramesThatCaptureThePassingNumber()
    {
        using var data = new TemporaryData();
        Data.Save("camera.json", Capture with { Address = "http://127.0.0.1:8080/stream.ts", Kind = "URL du flux (IP générique)", KeepSequence = false });
        using var window = new MainWindow(["--localization-test"], null);
        window.ConnectCamera();
        Passage? passage = null;
        // Up to 200 × 100 ms, about 20 seconds, observing the latest streamed frame until one
        // yields a passage.
        for (int i = 0; i < 200 && passage is null; i++)
        {
            await Task.Delay(100);
            if (window.video!.Latest is { } frame) passage = await window.Observe(frame);
        }
        // Checked first so a stream failure shows as the video's error rather than as a missing
        // passage.
        Assert.Null(window.video!.Error);
        Assert.NotNull(passage);
        Assert.True(File.Exists(passage!.Photo));
    }
}

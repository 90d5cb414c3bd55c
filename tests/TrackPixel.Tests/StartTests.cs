using System.Diagnostics;
using TrackPixel;

namespace TrackPixel.Tests;

public class StartTests
{
    [Fact]
    public void LocalizationSelfTestPassesInTurkish()
    {
        string folder = AppContext.BaseDirectory, output = Path.Combine(folder, "localization-test");
        if (Directory.Exists(output)) Directory.Delete(output, true);
        using var process = Process.Start(new ProcessStartInfo("mono", "TrackPixel.exe --localization-test --language=tr") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true })!;
        string error = process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(120_000));
        Assert.True(process.ExitCode == 0, error);
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(output, "result.txt")));
        foreach (var name in new[] { "main", "camera", "learning", "license", "profiles" })
            Assert.NotEmpty(File.ReadAllLines(Path.Combine(output, name + "-texts.txt")));
        Assert.Contains("Kamera ayarları", File.ReadAllLines(Path.Combine(output, "camera-texts.txt")));
    }
}

public class DataTests
{
    [Fact]
    public void SaveThenLoadRoundTripsAndMissingOrNullGivesFallback()
    {
        using var data = new TemporaryData();
        Assert.Equal(7, Data.Load("absent.json", 7));
        Data.Save("passages.json", new List<Passage> { new("a", DateTimeOffset.Now, "12", "p.jpg", "auto-detect", ReadingZone: new Zone(.1f, .2f, .3f, .4f)) });
        var back = Data.Load("passages.json", new List<Passage>());
        Assert.Equal(new Zone(.1f, .2f, .3f, .4f), Assert.Single(back).ReadingZone);
        Data.Save<PendingInstaller?>("null.json", null);
        Assert.Equal("fallback", Data.Load<string?>("null.json", "fallback"));
        Assert.False(File.Exists(Path.Combine(data.Root, "passages.json.tmp")));
    }

    [Fact]
    public void SourceBuildsTheStreamAddressOfEachKind()
    {
        Assert.Equal("rtsp://admin:p%40ss@cam.local:8554/axis-media/media.amp", Data.Source("cam.local:8554", "Axis (adresse IP)", "admin", "p@ss"));
        Assert.Equal("rtsp://cam.local/axis-media/media.amp", Data.Source(" cam.local ", "Axis (adresse IP)", "", ""));
        Assert.Equal("http://u:x@127.0.0.1:8080/live.mjpg", Data.Source("http://127.0.0.1:8080/live.mjpg", "URL du flux (IP générique)", "u", "x"));
        Assert.Equal("rtsp://127.0.0.1:8554/stream", Data.Source("rtsp://127.0.0.1:8554/stream", "URL du flux (IP générique)", "", ""));
    }

    [Theory]
    [InlineData("", "Axis (adresse IP)")]
    [InlineData("not an address", "Axis (adresse IP)")]
    [InlineData("cam.local/path", "Axis (adresse IP)")]
    [InlineData("ftp://cam.local/x", "URL du flux (IP générique)")]
    [InlineData("cam.local", "URL du flux (IP générique)")]
    [InlineData("cam.local", "Autre")]
    public void SourceRefusesABadAddressOrKind(string address, string kind) =>
        Assert.Throws<ArgumentException>(() => Data.Source(address, kind, "", ""));
}

using TrackPixel;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrackPixel.Tests;

/// <summary>Points Data.Root at a fresh folder for one test and puts it back afterwards.</summary>
public sealed class TemporaryData : IDisposable
{
    readonly string previous = Data.Root;
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "trackpixel-tests", Guid.NewGuid().ToString("N"));
    public TemporaryData()
    {
        // Windows Forms would put its own context on the test thread with the first window, and
        // awaits would then wait for a message loop that tests do not run.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        Data.Root = Root; Data.Init();
    }
    public void Dispose() { Data.Root = previous; try { Directory.Delete(Root, true); } catch (IOException) { } }

    /// <summary>The Peldevik server stand-in started by stubs/peldevik.sh with its default keys.</summary>
    public const string Endpoint = "https://peldevik.example/trackpixel-v2/api/index.php", AdminKey = "admin-test-key", ClientKey = "client-test-key", Updates = "/tmp/peldevik/updates";

    /// <summary>A photo with a number drawn large, white on a dark background.</summary>
    public static Bitmap Plate(string number, int width = 800, int height = 450, int shift = 0)
    {
        var bitmap = new Bitmap(width, height);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.DarkSlateGray);
        using var font = new Font(FontFamily.GenericSansSerif, height / 5f, FontStyle.Bold, GraphicsUnit.Pixel);
        g.DrawString(number, font, Brushes.White, width / 3f + shift, height / 3f);
        return bitmap;
    }

    public string Save(Bitmap bitmap, string name, System.Drawing.Imaging.ImageFormat? format = null)
    {
        string path = Path.Combine(Root, name);
        bitmap.Save(path, format ?? System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }
}

using System.Text.Json;
using TrackPixel.Learning;

namespace TrackPixel;

/// <summary>
/// Local storage of the program: JSON documents, photos and temporary files under one root.
/// </summary>
public static class Data
{
    public static string Root { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldevik", "TrackPixelV2");
    public static string Photos => Path.Combine(Root, "Photos");
    public static string Temp => Path.Combine(Root, "Temp");
    public const string AxisKind = "Axis (adresse IP)", UrlKind = "URL du flux (IP générique)";

    public static void Init() { Directory.CreateDirectory(Root); Directory.CreateDirectory(Photos); Directory.CreateDirectory(Temp); }

    /// <summary>
    /// A missing file, or one holding null, gives the fallback.
    /// </summary>
    public static T Load<T>(string name, T fallback)
    {
        string file = Path.Combine(Root, name);
        if (!File.Exists(file)) return fallback;
        return JsonSerializer.Deserialize<T>(File.ReadAllText(file), Contract.Json) ?? fallback;
    }

    /// <summary>
    /// Written to a temporary file and moved over the target, so a reader never sees half a file.
    /// </summary>
    public static void Save<T>(string name, T value)
    {
        string file = Path.Combine(Root, name), temporary = file + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, Contract.Json));
        File.Move(temporary, file, true);
    }

    /// <summary>
    /// The stream address LibVLC opens for a camera of the given kind, with its credentials.
    /// </summary>
    public static string Source(string address, string kind, string user, string password)
    {
        address = (address ?? "").Trim();
        if (address.Length == 0) throw new ArgumentException("Adresse de la caméra requise.");
        string credentials = string.IsNullOrEmpty(user) ? "" : Uri.EscapeDataString(user) + (string.IsNullOrEmpty(password) ? "" : ":" + Uri.EscapeDataString(password)) + "@";
        if (kind == AxisKind)
        {
            if (Uri.CheckHostName(address.Split(':')[0]) == UriHostNameType.Unknown || !Uri.TryCreate("rtsp://" + address, UriKind.Absolute, out var axis) || axis.PathAndQuery != "/")
                throw new ArgumentException("Adresse IP de la caméra invalide.");
            return "rtsp://" + credentials + axis.Authority + "/axis-media/media.amp";
        }
        if (kind == UrlKind)
        {
            if (!Uri.TryCreate(address, UriKind.Absolute, out var url) || url.Scheme is not ("rtsp" or "http" or "https") || url.Host.Length == 0)
                throw new ArgumentException("URL du flux invalide (rtsp, http ou https).");
            return credentials.Length == 0 ? url.AbsoluteUri : url.Scheme + "://" + credentials + url.Authority + url.PathAndQuery;
        }
        throw new ArgumentException("Type de caméra inconnu.");
    }
}

/// <summary>
/// Camera and capture settings, kept in Data "camera.json" (never the password).
/// </summary>
public record Settings(string Address, string Kind, string User, double Threshold, double MinimumSeconds, Zone? MotionZone,
    bool OnePerMotion, bool AutoRead, double QuietSeconds, Zone? ReadingZone, int OcrAngle, int ExpectedDigits,
    bool KeepSequence, int FramesBefore, int FramesAfter, bool AutoValidate);

public static class CaptureStorage
{
    const long Minimum = 200L * 1024 * 1024;

    /// <summary>
    /// Refuses to write a capture when the disk holding the folder has less than 200 MB free.
    /// </summary>
    public static void EnsureSpace(string folder)
    {
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!);
        if (drive.AvailableFreeSpace < Minimum) throw new IOException("Espace disque insuffisant pour enregistrer les captures.");
    }
}

// Stand-in for the Windows OCR API (Windows.Media.Ocr, Windows.Graphics.Imaging, Windows.Storage,
// Windows.Storage.Streams, Windows.Foundation.Rect), which Mono does not have. Only the members
// Recognition.cs calls are here; the recognition itself is handed to Debian's tesseract, whose tsv
// output gives each word with its box.
using System.Diagnostics;
using System.Globalization;

namespace Windows.Foundation
{
    public readonly record struct Rect(double X, double Y, double Width, double Height);
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable { string Path { get; } }
}

namespace Windows.Storage
{
    public enum FileAccessMode { Read, ReadWrite }

    public sealed class StorageFile
    {
        readonly string path;
        StorageFile(string path) => this.path = path;
        public static Task<StorageFile> GetFileFromPathAsync(string path) =>
            File.Exists(path) ? Task.FromResult(new StorageFile(path)) : Task.FromException<StorageFile>(new FileNotFoundException(path));
        public Task<Streams.IRandomAccessStream> OpenAsync(FileAccessMode mode) => Task.FromResult<Streams.IRandomAccessStream>(new FileAccess(path));
        sealed record FileAccess(string Path) : Streams.IRandomAccessStream { public void Dispose() { } }
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }
    public enum BitmapAlphaMode { Premultiplied, Straight, Ignore }

    /// <summary>The decoded picture; the stand-in keeps the file it came from for tesseract.</summary>
    public sealed class SoftwareBitmap(string path) : IDisposable
    {
        public string Path { get; } = path;
        public void Dispose() { }
    }

    public sealed class BitmapDecoder
    {
        readonly string path;
        BitmapDecoder(string path) => this.path = path;
        public static Task<BitmapDecoder> CreateAsync(Storage.Streams.IRandomAccessStream stream) => Task.FromResult(new BitmapDecoder(stream.Path));
        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha) => Task.FromResult(new SoftwareBitmap(path));
    }
}

namespace Windows.Media.Ocr
{
    public sealed record OcrWord(string Text, Foundation.Rect BoundingRect);
    public sealed record OcrLine(IReadOnlyList<OcrWord> Words);
    public sealed record OcrResult(IReadOnlyList<OcrLine> Lines);

    public sealed class OcrEngine
    {
        /// <summary>Null when tesseract is not installed, as Windows answers without an OCR language.</summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages()
        {
            try { return Run("--version", out _) ? new OcrEngine() : null; }
            catch (System.ComponentModel.Win32Exception) { return null; }
        }

        /// <summary>
        /// Sparse-text reading. Tesseract's thresholding fails on some photos (light padding around
        /// a dark picture, a white number on a black plate), so the picture is read with its global,
        /// adaptive and Sauvola thresholding in turn, and the reading with the most confident words
        /// is kept.
        /// </summary>
        public Task<OcrResult> RecognizeAsync(Graphics.Imaging.SoftwareBitmap bitmap) => Task.Run(() =>
        {
            (OcrResult Result, double Confidence) best = (new OcrResult([]), -1);
            foreach (var method in new[] { 0, 1, 2 })
            {
                var reading = Recognize(bitmap.Path, method);
                if (reading.Confidence > best.Confidence) best = reading;
                if (best.Confidence >= 85) break;
            }
            return best.Result;
        });

        static (OcrResult Result, double Confidence) Recognize(string path, int thresholding)
        {
            if (!Run($"\"{path}\" stdout --psm 11 -c thresholding_method={thresholding} tsv", out var tsv)) throw new InvalidOperationException("tesseract failed");
            // tsv columns: level page block par line word left top width height conf text; words are level 5.
            var words = tsv.Split('\n').Skip(1).Select(l => l.TrimEnd('\r').Split('\t'))
                .Where(c => c.Length >= 12 && c[0] == "5" && c[11].Trim().Length > 0).ToList();
            var lines = words.GroupBy(c => (c[2], c[3], c[4])).Select(group => new OcrLine(group.Select(c =>
                new OcrWord(c[11].Trim(), new Foundation.Rect(Number(c[6]), Number(c[7]), Number(c[8]), Number(c[9])))).ToList())).ToList();
            return (new OcrResult(lines), words.Count == 0 ? 0 : words.Average(c => Number(c[10])));
        }

        static double Number(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        static bool Run(string arguments, out string output)
        {
            using var process = Process.Start(new ProcessStartInfo("tesseract", arguments)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true })!;
            var error = process.StandardError.ReadToEndAsync();
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            _ = error.Result;
            return process.ExitCode == 0;
        }
    }
}

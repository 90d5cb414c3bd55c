/*
 * Remember stores, for each learned sample, the crop region and the size of the image it came from
 * in ia-memoire.json. Find later re-crops those regions from a new image of the same size to
 * recognize a number. A crop whose PNG hash equals the sample id is an exact hit. Otherwise
 * Similar compares its pixels with the stored sample image. A number is returned only when every
 * hit names the same one. A shared lock serializes access to the memory file.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace TrackPixel
{
    /// <summary>
    /// Width and Height are the full source image size, so Region is reused only on images of that
    /// exact size.
    /// </summary>
    public record VisualReference(string SampleId, Zone Region, int Width, int Height);

    public record VisualMatch(string Number, bool Exact, bool Relocated = false);

    public static class ImmediateLearning
    {
        /// <summary>
        /// Guards the read-modify-write of the memory file in Remember against the read in Find.
        /// </summary>
        static readonly object gate = new();
        public static void Remember(Learning.RaceSample sample, string original, Zone region)
        {
            using var raw = new Bitmap(original);
            lock (gate)
            {
                var memory = Data.Load("ia-memoire.json", new List<VisualReference>());
                // Replacing any entry with the same id keeps one region per sample, and appending
                // puts the newest last, where Find starts reading.
                memory.RemoveAll(x => x.SampleId == sample.Id);
                memory.Add(new VisualReference(sample.Id, region, raw.Width, raw.Height));
                Data.Save("ia-memoire.json", memory);
            }
        }

        /// <summary>
        /// Yields just the number, or null when no number or several numbers matched.
        /// </summary>
        public static string Match(string path, Zone readingZone, int expectedDigits) => Find(path, readingZone, expectedDigits)?.Number;

        public static VisualMatch Find(string path, Zone readingZone, int expectedDigits)
        {
            using var current = new Bitmap(path);
            // An expectedDigits of 0 accepts samples of any length, and ToDictionary throws if two
            // samples share an Id.
            var samples = DigitLearning.Samples().Where(s => expectedDigits == 0 || s.Number.Length == expectedDigits)
                .ToDictionary(s => s.Id);
            List<VisualReference> memory;
            lock (gate) memory = Data.Load("ia-memoire.json", new List<VisualReference>());
            // matches holds every number hit and exact the numbers confirmed by hash, so the
            // result is exact only when the single number had a hash hit.
            var matches = new HashSet<string>();
            var exact = new HashSet<string>();
            var area = readingZone.Pixels(current.Width, current.Height);
            // The newest 200 entries are read first.
            foreach (var reference in memory.AsEnumerable().Reverse().Take(200))
            {
                if (!samples.TryGetValue(reference.SampleId, out var sample)) continue;
                if (current.Width != reference.Width || current.Height != reference.Height) continue;
                // The saved pixels allow exact sign confirmation.
                var crop = reference.Region.Pixels(current.Width, current.Height);
                // Both rectangles are converted with the current image size, and crops not fully
                // inside the reading zone are skipped.
                if (!area.Contains(crop)) continue;
                // The longer side is capped at 1600 pixels, so a 3200 by 800 crop renders at 1600
                // by 400, while smaller crops keep scale 1.
                double scale = Math.Min(1, 1600d / Math.Max(crop.Width, crop.Height));
                using var saved = new Bitmap((int)(crop.Width * scale), (int)(crop.Height * scale));
                using (var graphics = Graphics.FromImage(saved))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImage(current, new Rectangle(0, 0, saved.Width, saved.Height), crop, GraphicsUnit.Pixel);
                }
                using var raw = new MemoryStream();
                saved.Save(raw, ImageFormat.Png);
                if (Learning.Contract.Hash(raw.ToArray()) == sample.Id)
                {
                    matches.Add(sample.Number);
                    exact.Add(sample.Number);
                    continue;
                }
                // Pixel comparison is skipped for crops above a fifth of the image area, for
                // example over 96000 pixels in an 800 by 600 image, and when the sample file is
                // missing.
                if ((long)crop.Width * crop.Height > (long)current.Width * current.Height / 5 || !File.Exists(sample.ImageFile)) continue;
                using var refImg = new Bitmap(sample.ImageFile);
                if (Similar(refImg, saved)) matches.Add(sample.Number);
            }
            // Must be unique across reference signs.
            return matches.Count == 1 ? new VisualMatch(matches.Single(), exact.Contains(matches.Single())) : null;
        }

        /// <summary>
        /// Both images are downscaled so the longer side is at most 256 pixels and converted to
        /// gray. They are then tested globally and per block, tolerating a uniform brightness
        /// shift.
        /// </summary>
        internal static bool Similar(Bitmap reference, Bitmap current)
        {
            if (reference.Size != current.Size || reference.Width < 24 || reference.Height < 24) return false;
            double scale = Math.Min(1d, 256d / Math.Max(reference.Width, reference.Height));
            int width = Math.Max(1, (int)(reference.Width * scale)), height = Math.Max(1, (int)(reference.Height * scale));
            using var left = new Bitmap(reference, width, height);
            using var right = new Bitmap(current, width, height);
            var a = new double[width * height];
            var b = new double[width * height];
            var histogram = new int[511];
            double sumA = 0, sumB = 0, sumAA = 0, sumBB = 0, sumAB = 0;
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
            {
                int i = y * width + x;
                var pa = left.GetPixel(x, y); var pb = right.GetPixel(x, y);
                // Integer luma weights of 30, 59 and 11 percent keep values between 0 and 255.
                a[i] = (pa.R * 30 + pa.G * 59 + pa.B * 11) / 100;
                b[i] = (pb.R * 30 + pb.G * 59 + pb.B * 11) / 100;
                // The difference runs from -255 to 255 and is offset into 511 bins.
                histogram[(int)(b[i] - a[i]) + 255]++;
                sumA += a[i]; sumB += b[i]; sumAA += a[i] * a[i]; sumBB += b[i] * b[i]; sumAB += a[i] * b[i];
            }
            int count = a.Length, cumulative = 0, shift = 0;
            // The first bin where the running count reaches half the pixels gives the median
            // shift; with 100 pixels, that is where the count reaches 50.
            for (int i = 0; i < histogram.Length; i++) { cumulative += histogram[i]; if (cumulative >= count / 2) { shift = i - 255; break; } }
            // These are sums of squared deviations, so below 400 per pixel, a standard deviation
            // of 20, an image is too flat to accept.
            double varianceA = sumAA - sumA * sumA / count, varianceB = sumBB - sumB * sumB / count;
            double correlation = (sumAB - sumA * sumB / count) / Math.Sqrt(varianceA * varianceB);
            if (Math.Abs(shift) > 25 || varianceA / count < 400 || varianceB / count < 400 || correlation < 0.98) return false;
            double residual = 0; int divergent = 0;
            for (int by = 0; by < 8; by++) for (int bx = 0; bx < 8; bx++)
            {
                double block = 0; int divergentBlock = 0, total = 0;
                for (int y = by * height / 8; y < (by + 1) * height / 8; y++)
                        for (int x = bx * width / 8; x < (bx + 1) * width / 8; x++)
                        {
                            int i = y * width + x;
                            // Removing the median shift lets a uniformly brighter or darker crop
                            // still match.
                            double change = Math.Abs(b[i] - a[i] - shift);
                            block += change;
                            total++;
                            if (change > 35) divergentBlock++;
                        }
                // One block whose mean change exceeds 24, or with over 20 percent of its pixels
                // off by more than 35, fails the whole comparison.
                if (block / total > 24 || divergentBlock > total * 0.20) return false;
                residual += block; divergent += divergentBlock;
            }
            // Overall, the mean change must be at most 12, and at most 4 percent of pixels may
            // exceed 35.
            return residual / count <= 12 && divergent <= count * 0.04;
        }

    }
}

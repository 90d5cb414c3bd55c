/*
 * Recognises a stored number in one zone of an image by finding previously learned sample pictures
 * inside it. Find computes SIFT features once for the cropped, downscaled zone. For each recent
 * reference it matches the sample's features, fits a RANSAC affine transform (or a homography as
 * fallback) and passes it to ValidateTransform. ValidateTransform checks the geometry, warps the
 * scene back onto the sample and hands both to AppearanceMatches for a pixel comparison. A number
 * is returned only when exactly one distinct number is confirmed within the time budget.
 */
using System.Diagnostics;
using System.Linq;
using OpenCvSharp;
using OpenCvSharp.Features2D;
using TrackPixel.Learning;
using Point = OpenCvSharp.Point;
using Size = OpenCvSharp.Size;

namespace TrackPixel;

public static class MovingReference
{
    public static VisualMatch? Find(string path, Zone zone, int expectedDigits, Action<string>? diagnostic = null)
    {
        KeyPoint[] scenePoints;
        // When expectedDigits is 0, samples of any length are accepted; otherwise only samples
        // whose Number has exactly that many characters are kept, keyed by Id for lookup in the
        // loop.
        var samples = DigitLearning.Samples().Where(s => expectedDigits == 0 || s.Number.Length == expectedDigits).ToDictionary(s => s.Id);
        // Only the last 200 stored references are tried, last first, and only those whose sample
        // passed the digit filter and whose region has a width-times-height product of at most
        // 0.2.
        var references = Data.Load("ia-memoire.json", new List<VisualReference>())
            .AsEnumerable().Reverse().Take(200)
            .Where(r => samples.ContainsKey(r.SampleId) && r.Region.Width * r.Region.Height <= .2f).ToArray();
        if (references.Length == 0) return null;
        using var fullScene = Cv2.ImRead(path, ImreadModes.Grayscale);
        if (fullScene.Empty()) return null;
        // The zone is cut out before feature detection, so every scene coordinate below is
        // relative to that crop.
        var area = zone.Pixels(fullScene.Width, fullScene.Height);
        using var scene = new Mat(fullScene, new Rect(area.X, area.Y, area.Width, area.Height));
        using var analysis = new Mat();
        // A 3840 x 1080 crop gets scale 0.5 and is analysed at 1920 x 540; crops already within
        // 1920 are never enlarged.
        double sourceScale = Math.Min(1, 1920d / Math.Max(scene.Width, scene.Height));
        Cv2.Resize(scene, analysis, new Size(0, 0), sourceScale, sourceScale, InterpolationFlags.Area);
        using var sift = SIFT.Create(12000, 3, 0.04, 10, 1.6);
        using var sceneDescriptors = new Mat();
        sift.DetectAndCompute(analysis, null, out scenePoints, sceneDescriptors);
        if (sceneDescriptors.Rows < 12) return null;
        using var matcher = new BFMatcher(NormTypes.L2, false);
        var matchedIds = new HashSet<string>();
        var timer = Stopwatch.StartNew();
        foreach (var reference in references)
        {
            // The budget is checked before each reference; passing 8 seconds returns null even if
            // a number was already confirmed.
            if (timer.Elapsed.TotalSeconds > 8) return null;
            var sample = samples[reference.SampleId];
            if (!File.Exists(sample.ImageFile)) continue;
            using var query = Cv2.ImRead(sample.ImageFile, ImreadModes.Grayscale);
            if (query.Empty() || query.Width < 24 || query.Height < 24) continue;
            using var queryAnalysis = new Mat();
            // Samples are shrunk so their longer side is at most 320 pixels, and this scaled image
            // is reused for validation, so later sizes and areas are in these reduced units.
            double targetScale = Math.Min(1, 320d / Math.Max(query.Width, query.Height));
            Cv2.Resize(query, queryAnalysis, new Size(0, 0), targetScale, targetScale, InterpolationFlags.Area);
            using var queryDescriptors = new Mat();
            sift.DetectAndCompute(queryAnalysis, null, out var queryPoints, queryDescriptors);
            if (queryDescriptors.Rows < 12) continue;
            // The ratio test keeps a sample feature only when its best scene match is below 0.7 of
            // the second-best distance. Each scene keypoint then keeps only its closest sample
            // feature, so one scene point cannot back several pairs.
            var candidates = matcher.KnnMatch(queryDescriptors, sceneDescriptors, 2)
                .Where(m => m.Length == 2 && m[0].Distance < .7 * m[1].Distance).Select(m => m[0])
                .GroupBy(m => m.TrainIdx).Select(g => g.MinBy(m => m.Distance)).ToArray();
            diagnostic?.Invoke("Feature matches: " + candidates.Length);
            if (candidates.Length < 12) continue;
            var source = candidates.Select(m => new Point2d(queryPoints[m.QueryIdx].Pt.X, queryPoints[m.QueryIdx].Pt.Y)).ToArray();
            var destination = candidates.Select(m => new Point2d(scenePoints[m.TrainIdx].Pt.X, scenePoints[m.TrainIdx].Pt.Y)).ToArray();
            using var inliers = new Mat();
            using var sourcePoints = Mat.FromArray(source);
            using var destinationPoints = Mat.FromArray(destination);
            // The affine fit maps sample coordinates to analysis coordinates and rejects pairs
            // more than 1.5 pixels off; inliers receives the per-pair mask that ValidateTransform
            // reads.
            using var transform = Cv2.EstimateAffine2D(sourcePoints, destinationPoints, inliers, RobustEstimationAlgorithms.RANSAC, 1.5, maxIters: 2000, confidence: .99, refineIters: 10);
            bool matches = false;
            if (transform is not null && !transform.Empty())
            {
                using var identity = Mat.Eye(3, 3, MatType.CV_64FC1);
                using var transform3 = identity.ToMat();
                // Copying the two affine rows over an identity matrix gives a 3x3 matrix with
                // bottom row 0 0 1, so the same perspective-based validation serves both the
                // affine and the homography case.
                for (int x = 0; x < 2; x++) for (int y = 0; y < 3; y++) transform3.Set(x, y, transform.At<double>(x, y));
                matches = ValidateTransform(queryAnalysis, analysis, transform3, inliers, source, diagnostic);
            }
            // The homography, which allows perspective distortion, is tried only when the affine
            // result is missing or fails validation.
            if (!matches)
            {
                using var inliers2 = new Mat();
                using var homography = Cv2.FindHomography(source, destination, HomographyMethods.Ransac, 1.5, inliers2, 2000, .995);
                matches = ValidateTransform(queryAnalysis, analysis, homography, inliers2, source, diagnostic);
            }
            if (matches) matchedIds.Add(sample.Number);
            // The set holds numbers, so several references confirming the same number count once;
            // two different numbers are ambiguous and return null at once.
            if (matchedIds.Count > 1) return null;
        }
        return matchedIds.Count == 1 ? new VisualMatch(matchedIds.Single(), false, true) : null;
    }

    /// <summary>
    /// Here query is the downscaled sample, scene is the downscaled crop, and transform maps query
    /// to scene.
    /// </summary>
    private static bool ValidateTransform(Mat query, Mat scene, Mat transform, Mat mask, Point2d[] source,
        Action<string>? diagnostic)
    {
        if (transform.Empty()) return false;
        var inliers = Enumerable.Range(0, source.Length).Where(i => mask.At<byte>(i) != 0).Select(i => source[i]).ToArray();
        diagnostic?.Invoke("Inliers: " + inliers.Length + " span " + (inliers.Length == 0 ? "none" :
            $"{inliers.Max(p => p.X) - inliers.Min(p => p.X):F1} x {inliers.Max(p => p.Y) - inliers.Min(p => p.Y):F1} / {query.Width} x {query.Height}"));
        // Inliers must number at least 12 and at least 65% of the candidates, and must span half
        // the sample width and 45% of its height; 40 candidates need 26 inliers.
        if (inliers.Length < 12 || inliers.Length < source.Length * .65 ||
            inliers.Max(p => p.X) - inliers.Min(p => p.X) < query.Width * .5 ||
            inliers.Max(p => p.Y) - inliers.Min(p => p.Y) < query.Height * .45) return false;
        var corners = Cv2.PerspectiveTransform(new[] { new Point2f(0,0), new Point2f(query.Width-1,0), new Point2f(query.Width-1,query.Height-1), new Point2f(0,query.Height-1) }, transform);
        // All four projected sample corners must be finite and land inside the analysed crop.
        if (corners.Any(p => !float.IsFinite(p.X) || !float.IsFinite(p.Y) || p.X < 0 || p.Y < 0 || p.X >= scene.Width || p.Y >= scene.Height)) return false;
        if (!Cv2.IsContourConvex(corners.Select(p => new Point((int)p.X, (int)p.Y)))) return false;
        double area = Math.Abs(Cv2.ContourArea(corners));
        // The projected area must be between 0.16 and 16 times the sample area, that is linear
        // scales of 0.4 to 4, and at most a quarter of the crop.
        if (area < query.Width*query.Height*.16 || area > query.Width*query.Height*16 || area > scene.Width*scene.Height*.25) return false;

        using var inverse = transform.Inv();
        using var warped = inverse.ToMat();
        using var aligned = new Mat();
        for (int i = 0; i < 3; i++)
        {
            // Adding four times the bottom row to the top rows puts a translation of (4, 4) in
            // front of the inverse, so the scene patch lands with a 4-pixel margin on each side of
            // the (w+8) x (h+8) output.
            warped.Set(0, i, warped.At<double>(0, i) + 4 * warped.At<double>(2, i));
            warped.Set(1, i, warped.At<double>(1, i) + 4 * warped.At<double>(2, i));
        }
        Cv2.WarpPerspective(scene, aligned, warped, new Size(query.Width + 8, query.Height + 8),
            InterpolationFlags.Linear, BorderTypes.Constant);
        using var queryBlur = new Mat();
        using var alignedBlur = new Mat();
        using var scores = new Mat();
        Cv2.GaussianBlur(query, queryBlur, new Size(3, 3), 0, 0, BorderTypes.Reflect101);
        Cv2.GaussianBlur(aligned, alignedBlur, new Size(3, 3), 0, 0, BorderTypes.Reflect101);
        // Searching that margin gives a 9 x 9 score grid, and the best-scoring offset absorbs up
        // to 4 pixels of residual misalignment before a sample-sized patch is cut out.
        Cv2.MatchTemplate(alignedBlur, queryBlur, scores, TemplateMatchModes.CCoeffNormed);
        Cv2.MinMaxLoc(scores, out _, out _, out _, out var localRectPoint);
        using var moving = new Mat(aligned, new Rect(localRectPoint.X, localRectPoint.Y, query.Width, query.Height));
        return AppearanceMatches(query, moving, diagnostic);
    }

    internal static bool AppearanceMatches(Mat reference, Mat aligned, Action<string>? diagnostic = null)
    {
        using var referenceBlur = new Mat();
        using var alignedBlur = new Mat();
        Cv2.GaussianBlur(reference, referenceBlur, new Size(3, 3), 0, 0, BorderTypes.Reflect101);
        Cv2.GaussianBlur(aligned, alignedBlur, new Size(3, 3), 0, 0, BorderTypes.Reflect101);
        Cv2.MeanStdDev(referenceBlur, out var referenceMean, out var referenceStd);
        Cv2.MeanStdDev(alignedBlur, out var movingMean, out var movingStd);
        // Both blurred images need a standard deviation of at least 20, which rejects flat
        // patches, and their means may differ by at most 35 grey levels.
        if (referenceStd.Val0 < 20 || movingStd.Val0 < 20 || Math.Abs(referenceMean.Val0-movingMean.Val0) > 35)
            return false;
        using var correlation = new Mat();
        // With images of equal size, as ValidateTransform supplies, the match yields a single
        // normalised score at (0, 0), which must reach 0.96.
        Cv2.MatchTemplate(referenceBlur, alignedBlur, correlation, TemplateMatchModes.CCoeffNormed);
        diagnostic?.Invoke("Correlation: " + correlation.At<float>(0, 0));
        if (correlation.At<float>(0, 0) < .96)
            return false;
        // The mean difference is subtracted from each pixel difference so uniform brightness
        // change is not error: aligned 140, reference 100 and offset 30 give 10.
        double offset = movingMean.Val0 - referenceMean.Val0, total = 0;
        int width = referenceBlur.Width, height = referenceBlur.Height;
        const int tilesWide = 4, tilesHigh = 4;
        for (int tileY = 0; tileY < tilesHigh; tileY++)
        for (int tileX = 0; tileX < tilesWide; tileX++)
        {
            double tileTotal = 0;
            int count = 0, large = 0;
            // Tile bounds use integer division, so for width 10 the column edges are 0, 2, 5, 7
            // and 10.
            for (int y = tileY * height / tilesHigh; y < (tileY + 1) * height / tilesHigh; y++)
            for (int x = tileX * width / tilesWide; x < (tileX + 1) * width / tilesWide; x++)
            {
                double value = Math.Abs(alignedBlur.At<byte>(y, x) - referenceBlur.At<byte>(y, x) - offset);
                tileTotal += value;
                count++;
                if (value > 45) large++;
            }
            // A tile fails if its mean error exceeds 26 or over 20% of its pixels differ by more
            // than 45, so a local mismatch rejects even when the overall average is low.
            if (tileTotal / count > 26 || large > count * .20)
            {
                diagnostic?.Invoke($"Rejected tile {tileX},{tileY}: mean {tileTotal / count:F2}, large {(double)large / count:F3}");
                return false;
            }
            total += tileTotal;
        }
        diagnostic?.Invoke("Mean error: " + (total / (referenceBlur.Width * referenceBlur.Height)));
        // Finally, the mean error over all pixels must be at most 15.
        return total / (referenceBlur.Width * referenceBlur.Height) <= 15;
    }
}

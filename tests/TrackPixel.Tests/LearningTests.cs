using TrackPixel;
using TrackPixel.Learning;

namespace TrackPixel.Tests;

public class LearningTests
{
    /// <summary>Black digits on white, drawn one by one with gaps so each stands apart.</summary>
    static Bitmap Digits(string number, int variant)
    {
        var bitmap = new Bitmap(60 + 50 * number.Length, 110);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.White);
        using var font = new Font(FontFamily.GenericSansSerif, 56 + variant % 4 * 2, FontStyle.Bold, GraphicsUnit.Pixel);
        for (int i = 0; i < number.Length; i++) g.DrawString(number[i].ToString(), font, Brushes.Black, 20 + 50 * i + variant % 3, 18 + variant % 5);
        return bitmap;
    }

    static RaceSample Add(TemporaryData data, string number, int variant, string session)
    {
        using var image = Digits(number, variant);
        return DigitLearning.Add(data.Save(image, Guid.NewGuid().ToString("N") + ".png"), new Zone(), number, "Karting", session, false);
    }

    [Fact]
    public async Task ReadFindsTheNumberDrawnInAPhoto()
    {
        using var data = new TemporaryData();
        using var photo = TemporaryData.Plate("242", 640, 360);
        var (value, status) = await Recognition.Read(data.Save(photo, "photo.jpg", System.Drawing.Imaging.ImageFormat.Jpeg), new Zone());
        Assert.Equal(("242", "OCR proposé — à confirmer"), (value, status));
    }

    [Fact]
    public async Task AnAddedCropIsRecognisedExactlyInTheSamePhoto()
    {
        using var data = new TemporaryData();
        using var photo = TemporaryData.Plate("77");
        string path = data.Save(photo, "photo.png");
        var region = new Zone(.25f, .25f, .5f, .5f);
        DigitLearning.Add(path, region, "77", "Moto", "séance 1", false);
        Assert.Equal(new VisualMatch("77", true), ImmediateLearning.Find(path, new Zone(), 0));
        Assert.Null(ImmediateLearning.Find(path, new Zone(), 3));
        Assert.Equal(("77", "Référence visuelle identique — à confirmer"), await Recognition.Read(path, new Zone()));
    }

    [Fact]
    public void ARememberedCropIsFoundWhereverItMovesInALargerPhoto()
    {
        using var data = new TemporaryData();
        // A number plate: white board, black digits and a stripe, on a speckled track.
        using var plate = new Bitmap(260, 160);
        using (var g = Graphics.FromImage(plate))
        {
            g.Clear(Color.White); g.FillRectangle(Brushes.RoyalBlue, 0, 0, 260, 22);
            using var font = new Font(FontFamily.GenericSansSerif, 96, FontStyle.Bold, GraphicsUnit.Pixel);
            g.DrawString("318", font, Brushes.Black, 18, 30);
        }
        Bitmap Track(int width, int height, Point at)
        {
            var random = new Random(5);
            var track = new Bitmap(width, height);
            using var g = Graphics.FromImage(track);
            g.Clear(Color.Gray);
            for (int i = 0; i < 300; i++) using (var brush = new SolidBrush(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256))))
                g.FillEllipse(brush, random.Next(width), random.Next(height), random.Next(4, 30), random.Next(4, 30));
            g.DrawImage(plate, at.X, at.Y, plate.Width, plate.Height);
            return track;
        }
        using var first = Track(1200, 700, new Point(100, 100));
        DigitLearning.Add(data.Save(first, "first.png"), new Zone(100 / 1200f, 100 / 700f, 260 / 1200f, 160 / 700f), "318", "Moto", "séance 1", false);
        using var moved = Track(1400, 800, new Point(760, 480));
        Assert.Equal(new VisualMatch("318", false, true), MovingReference.Find(data.Save(moved, "moved.png"), new Zone(), 0));
        Assert.Null(MovingReference.Find(data.Save(moved, "moved.png"), new Zone(), 2));
    }

    [Fact]
    public async Task TrainingOnTwoSessionsReportsAndKeepsTheNewestSessionForTesting()
    {
        using var data = new TemporaryData();
        string[] numbers = ["0123", "4567", "8901", "2345", "6789"];
        for (int i = 0; i < 20; i++) Add(data, numbers[i % 5], i, "S1");
        await Task.Delay(20);
        for (int i = 0; i < 10; i++) Add(data, numbers[i % 5], i + 3, "S2");
        var model = await DigitLearning.Train(new Progress<string>(), default);
        Assert.Equal((20, 10, "S2"), (model.Report.TrainingImages, model.Report.TestImages, string.Join(",", model.Report.TestGroups)));
        Assert.True(File.Exists(Path.Combine(DigitLearning.Models, "candidat.json")));
        Assert.Equal("0123", DigitLearning.Predict(Digits("0123", 7), model));
    }

    [Fact]
    public async Task TrainingIsRefusedWithTooFewCropsOneSessionOrAMissingDigit()
    {
        using var data = new TemporaryData();
        for (int i = 0; i < 29; i++) Add(data, "1234", i, "S1");
        var few = await Assert.ThrowsAsync<InvalidOperationException>(() => DigitLearning.Train(new Progress<string>(), default));
        Assert.StartsWith("Il faut au moins 30 recadrages validés", few.Message);
        Add(data, "5678", 1, "S1");
        var single = await Assert.ThrowsAsync<InvalidOperationException>(() => DigitLearning.Train(new Progress<string>(), default));
        Assert.StartsWith("Ajoutez des exemples d’une autre séance", single.Message);
        for (int i = 0; i < 10; i++) Add(data, "5678", i + 2, "S2");
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => DigitLearning.Train(new Progress<string>(), default));
        Assert.StartsWith("Il faut au moins 3 chiffres segmentables", missing.Message);
        Assert.Contains("Manquants : 0, 5, 6, 7, 8, 9.", missing.Message);
    }

    [Fact]
    public void ActivateKeepsThePreviousModelForRollback()
    {
        using var data = new TemporaryData();
        RaceModel Model() => new(1, Guid.NewGuid().ToString(), DateTimeOffset.UtcNow, Enumerable.Range(0, 10).Select(_ => new float[Contract.Features + 1]).ToArray(),
            new ModelReport(20, 10, 0, .5, .95, ["A"], ["B"], Enumerable.Range(0, 20).Select(i => Contract.HashText("t" + i)).ToArray(), Enumerable.Range(0, 10).Select(i => Contract.HashText("h" + i)).ToArray()));
        RaceModel first = Model(), second = Model();
        DigitLearning.Activate(first);
        DigitLearning.Activate(second);
        Assert.Equal(second.Id, DigitLearning.Active()!.Id);
        DigitLearning.Rollback();
        Assert.Equal(first.Id, DigitLearning.Active()!.Id);
        Assert.Throws<InvalidOperationException>(() => DigitLearning.Activate(first with { Report = first.Report with { CandidateAccuracy = .5 } }));
    }
}

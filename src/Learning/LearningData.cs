/*
 * Immutable records hold race samples, submissions and trained models, whose report decides
 * whether a candidate model is eligible.
 */
namespace TrackPixel.Learning;

public record RaceSample(
    string Id,
    string ImageFile,
    string Number,
    string Discipline,
    string Session,
    DateTimeOffset ValidatedAt,
    bool ShareAllowed = false);

public record Submission(
    string Id,
    string Number,
    string Discipline,
    string EventGroup,
    string ImageBase64);

public record ModelReport(
    int TrainingImages,
    int TestImages,
    int SkippedImages,
    double BaselineAccuracy,
    double CandidateAccuracy,
    string[] TrainingGroups,
    string[] TestGroups,
    string[] TrainingHashes,
    string[] TestHashes)
{
    /// <summary>
    /// Requires at least 20 training and 10 test images, accuracy of 0.90 or more that also beats
    /// the baseline by 0.02 (a 0.89 baseline needs 0.91), and no group or hash shared between the
    /// training and test sets.
    /// </summary>
    public bool Eligible =>
        TrainingImages >= 20 &&
        TestImages >= 10 &&
        CandidateAccuracy >= 0.90 &&
        CandidateAccuracy >= BaselineAccuracy + 0.02 &&
        !TrainingGroups.Intersect(TestGroups).Any() &&
        !TrainingHashes.Intersect(TestHashes).Any();
}

public record RaceModel(
    int Schema,
    string Id,
    DateTimeOffset CreatedAt,
    float[][] Weights,
    ModelReport Report,
    string Algorithm = "TP-HOG-SOFTMAX-1");

public record SignedModel(string PayloadBase64, string SignatureBase64);

namespace TrackPixel;

/// <summary>
/// Un exemple d'apprentissage : correction humaine d'une lecture OCR.
/// Sert à affiner le modèle de reconnaissance.
/// </summary>
public record TrainingExample(
    /// <summary>Identifiant du passage source.</summary>
    string Id,

    /// <summary>Chemin vers la photo.</summary>
    string Photo,

    /// <summary>Zone de lecture utilisée.</summary>
    Zone ReadingZone,

    /// <summary>Numéro proposé par l'OCR automatique.</summary>
    string ProposedNumber,

    /// <summary>Numéro corrigé par l'humain.</summary>
    string ValidatedNumber,

    /// <summary>Horodatage de la validation.</summary>
    DateTimeOffset ValidatedAt);

namespace TrackPixel;

/// <summary>
/// Un passage de véhicule détecté par le capteur et reconnu par OCR.
/// </summary>
public record Passage(
    /// <summary>Identifiant unique du passage (généré par l'appli).</summary>
    string Id,

    /// <summary>Instant de détection effectif.</summary>
    DateTimeOffset Time,

    /// <summary>Numéro de plaque reconnu (ou proposé si confiance faible).</summary>
    string Number,

    /// <summary>Chemin vers la photo de preuve stockée localement.</summary>
    string Photo,

    /// <summary>Méthode qui a déclenché la détection (ex : "auto-detect", "calendrier").</summary>
    string Trigger,

    /// <summary>
    /// Statut de la reconnaissance OCR (ex : "reconnu", "à vérifier", "manuel").
    /// </summary>
    string Recognition = "À vérifier",

    /// <summary>
    /// Zone de lecture OCR suggérée pour ce passage.
    /// </summary>
    Zone? ReadingZone = null,

    /// <summary>
    /// Angle OCR effectif appliqué à la lecture (-90, 0, 90, 180), mémorisé pour la revue.
    /// </summary>
    int OcrAngle = 0,

    /// <summary>
    /// Nombre de caractères attendu par le modèle actif (0 = inconnu).
    /// </summary>
    int ExpectedDigits = 0,

    /// <summary>
    /// Instant effectif choisi à la détection, distinct de <see cref="Time"/>
    /// qui est l'instant de l'enregistrement.
    /// </summary>
    DateTimeOffset? DetectedAt = null);

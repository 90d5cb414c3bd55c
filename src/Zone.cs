using System.Drawing;

namespace TrackPixel;

/// <summary>
/// Zone de lecture OCR en coordonnées normalisées [0..1].
/// </summary>
public record Zone(
    float X = 0f,
    float Y = 0f,
    float Width = 1f,
    float Height = 1f)
{
    /// <summary>
    /// Convertit la zone en rectangle pixels pour une image de la taille donnée.
    /// </summary>
    public Rectangle Pixels(int width, int height)
    {
        // Requires width and height of at least 1, or Math.Clamp throws.
        int x = Math.Clamp((int)(X * width), 0, width - 1);
        int y = Math.Clamp((int)(Y * height), 0, height - 1);
        // Width and height stay at least 1 and within the image; e.g. X=0.5, Width=1 on 100 px
        // gives x=50, width 50.
        return new Rectangle(
            x, y,
            Math.Clamp((int)(Width * width), 1, width - x),
            Math.Clamp((int)(Height * height), 1, height - y));
    }
}

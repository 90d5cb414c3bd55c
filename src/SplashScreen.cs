/*
 * Shows a borderless, 860×460 startup window that draws a logo, titles, the current stage name and
 * an animated progress bar read from a SplashProgress. A 30 ms timer polls that progress, moves
 * the shown value toward the reported percentage, and triggers a repaint. OnPaint draws everything
 * in fixed design coordinates, scaled to the real client size, so layout holds under DPI scaling.
 */
using System.Diagnostics;

namespace TrackPixel;

public sealed class SplashScreen : LocalizedForm
{
    private readonly SplashProgress progress;
    private readonly System.Windows.Forms.Timer animation = new() { Interval = 30 };
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    /// <summary>
    /// Shown percentage (0–100 scale, as used by the bar width); it only ever rises toward the
    /// reported value.
    /// </summary>
    private double displayed = 2;
    private Image? logo;
    private Icon? camera;
    public double DisplayedProgress => displayed;
    public int AnimationFrames { get; private set; }
    public SplashScreen(SplashProgress progress)
    {
        this.progress = progress; Text = "TrackPixel V2 — Démarrage"; ClientSize = new(860, 460);
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = true;
        BackColor = Color.FromArgb(12, 20, 28); DoubleBuffered = true; AutoScaleMode = AutoScaleMode.Dpi;
        // A missing or unreadable logo is ignored; OnPaint then draws fallback text instead.
        try { logo = Image.FromFile(Path.Combine(AppContext.BaseDirectory, "logo.png")); } catch { }
        try { camera = new Icon(Path.Combine(AppContext.BaseDirectory, "app.ico"), new Size(256, 256)); Icon = camera; } catch { }
        // Pulse is (sin(t·2.3)+1)/2 squared, mapped into 0.25–1, so the easing speed breathes
        // about every 2.7 s. Each tick closes 8% of the gap scaled by the pulse, e.g. shown 2,
        // target 50, pulse 1 gives 2 + 48·0.08 = 5.84. Math.Max(0, …) means a lower reported value
        // never pulls the bar back.
        animation.Tick += (_, _) => { var p = progress.Read(); var pulse = .25 + .75 * Math.Pow((Math.Sin(elapsed.Elapsed.TotalSeconds * 2.3) + 1) / 2, 2); displayed += Math.Max(0, p.Progress - displayed) * .08 * pulse; AnimationFrames++; Invalidate(); };
        animation.Start();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Scales from the 860×460 design size, so every coordinate below is in design units
        // whatever the actual client size is.
        var g = e.Graphics; g.ScaleTransform(ClientSize.Width / 860f, ClientSize.Height / 460f);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        using var background = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, 860, 460), Color.FromArgb(22, 36, 47), Color.FromArgb(9, 15, 22), 35); g.FillRectangle(background, 0, 0, 860, 460);
        using var border = new Pen(Color.FromArgb(66, 78, 83)); g.DrawRectangle(border, 0, 0, 859, 459);
        using var gold = new SolidBrush(Color.FromArgb(225, 196, 114)); using var grey = new SolidBrush(Color.FromArgb(158, 174, 187));
        using var line = new Pen(Color.FromArgb(51, 66, 77)); g.DrawLine(line, 48, 112, 812, 112);
        using var small = new Font("Segoe UI", 10, FontStyle.Regular, GraphicsUnit.Pixel); using var medium = new Font("Segoe UI", 16, FontStyle.Regular, GraphicsUnit.Pixel);
        using var big = new Font("Segoe UI", 48, FontStyle.Bold, GraphicsUnit.Pixel);
        // The logo keeps its aspect ratio at 318 design units wide.
        if (logo is not null) g.DrawImage(logo, new RectangleF(48, 34, 318, 318f * logo.Height / logo.Width)); else g.DrawString("PELDEVIK", medium, Brushes.White, 48, 48);
        g.DrawString("VERSION " + typeof(SplashScreen).Assembly.GetName().Version!.ToString(3), small, grey, 712, 54);
        g.DrawString("TrackPixel V2", big, Brushes.White, 46, 154);
        g.DrawString(L.T("Vision & chronométrage"), medium, grey, 51, 224);
        g.DrawString("PELDEVIK is watching you !", medium, gold, 51, 263);
        if (camera is not null) g.DrawIcon(camera, new Rectangle(576, 130, 230, 230));
        var stage = progress.Read();
        g.DrawString(L.T(stage.Stage), medium, Brushes.White, new RectangleF(50, 354, 760, 29));
        using var track = new SolidBrush(Color.FromArgb(37, 51, 61)); g.FillRectangle(track, 50, 394, 760, 6);
        // Bar width is 760·displayed/100, e.g. 50% gives 380. Math.Max(1, width) keeps the
        // gradient rectangle non-empty for tiny widths.
        float width = (float)(760 * displayed / 100); if (width > 0) using (var fill = new System.Drawing.Drawing2D.LinearGradientBrush(new RectangleF(50, 394, Math.Max(1, width), 6), Color.FromArgb(170, 135, 68), Color.FromArgb(252, 230, 155), 0f)) g.FillRectangle(fill, 50, 394, width, 6);
        // The sheen moves 85 units per second and wraps at 724, which is 760 minus its 36-unit
        // width, so it stays inside the track. It runs whether or not the fill has reached it.
        float sheenOffset = (float)(elapsed.Elapsed.TotalSeconds * 85 % 724);
        using var sheen = new SolidBrush(Color.FromArgb(70, 228, 201, 136)); g.FillRectangle(sheen, 50 + sheenOffset, 394, 36, 6);
        g.DrawString(L.T("DÉMARRAGE EN COURS"), small, grey, 50, 416);
        g.DrawString(L.T("Initialisation des composants locaux"), small, grey, 634, 416);
    }
    /// <summary>
    /// Disposes the timer first so no further tick can invalidate, then releases the loaded image
    /// and icon.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { animation.Dispose(); logo?.Dispose(); camera?.Dispose(); } base.Dispose(disposing); }
}

namespace TrackPixel;

/// <summary>
/// Shows an image fitted to the control; dragging the mouse draws the selected rectangle, kept as
/// a zone normalised to the image.
/// </summary>
public sealed class RoiCanvas : Control
{
    readonly Image image;
    Point? start;
    public Zone Selection { get; private set; }

    public RoiCanvas(Image image, Zone zone)
    {
        this.image = image; Selection = zone; DoubleBuffered = true; BackColor = Color.Black; MinimumSize = new(160, 90);
    }

    /// <summary>The image's rectangle inside the control, aspect kept.</summary>
    RectangleF Fitted()
    {
        float scale = Math.Min((float)ClientSize.Width / image.Width, (float)ClientSize.Height / image.Height);
        float w = image.Width * scale, h = image.Height * scale;
        return new((ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2, w, h);
    }

    PointF Normalised(Point p)
    {
        var r = Fitted();
        return new(Math.Clamp((p.X - r.X) / r.Width, 0f, 1f), Math.Clamp((p.Y - r.Y) / r.Height, 0f, 1f));
    }

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) start = e.Location; }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (start is not { } s) return;
        PointF a = Normalised(s), b = Normalised(e.Location);
        // A drag of less than 1 % in either direction keeps the previous selection.
        if (Math.Abs(a.X - b.X) < .01f || Math.Abs(a.Y - b.Y) < .01f) return;
        Selection = new Zone(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e) { OnMouseMove(e); start = null; base.OnMouseUp(e); }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var r = Fitted();
        e.Graphics.DrawImage(image, r);
        using var pen = new Pen(Color.Gold, 2);
        e.Graphics.DrawRectangle(pen, r.X + Selection.X * r.Width, r.Y + Selection.Y * r.Height, Selection.Width * r.Width, Selection.Height * r.Height);
    }
}

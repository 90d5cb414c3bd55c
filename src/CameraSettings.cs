/*
 * Modal dialog in which the user draws two zones on the same preview frame with one RoiCanvas
 * each: a motion zone and a number-reading zone. It also sets the motion threshold, the minimum
 * delay between captures and the one-capture-per-motion flag. The caller reads the results through
 * the public properties after ShowDialog returns OK. The two buttons set that result through their
 * DialogResult, and Enter and Escape map to them.
 */
namespace TrackPixel;

/// <summary>
/// Motion zone, reading zone, threshold, minimum delay and one-capture-per-motion, drawn on a
/// camera frame.
/// </summary>
public sealed class CameraSettings : LocalizedForm
{
    /// <summary>
    /// Both canvases keep a reference to the same preview image, so the caller must keep that
    /// bitmap alive while the dialog is shown.
    /// </summary>
    readonly RoiCanvas motion, reading;
    /// <summary>
    /// Threshold is a percentage of changed pixels, from 0.1 to 100, in steps of 0.5.
    /// </summary>
    readonly NumericUpDown threshold = new() { DecimalPlaces = 1, Minimum = 0.1m, Maximum = 100, Increment = 0.5m, Width = 90 };
    readonly NumericUpDown seconds = new() { DecimalPlaces = 1, Minimum = 0, Maximum = 3600, Width = 90 };
    readonly CheckBox onePerMotion = new() { Text = "Une seule capture par mouvement", AutoSize = true };
    public Zone MotionZone => motion.Selection;
    public Zone ReadingZone => reading.Selection;
    public double Threshold => (double)threshold.Value;
    public double MinimumSeconds => (double)seconds.Value;
    public bool OnePerMotion => onePerMotion.Checked;

    public CameraSettings(Bitmap preview, Zone motionZone, double threshold, double minimumSeconds, bool onePerMotion, Zone? readingZone)
    {
        Text = "Paramètres caméra"; Size = new(1000, 620); StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10);
        motion = new RoiCanvas(preview, motionZone) { Dock = DockStyle.Fill };
        reading = new RoiCanvas(preview, readingZone ?? new Zone()) { Dock = DockStyle.Fill };
        // Stored values are clamped into the spinners' ranges, because setting Value outside
        // Minimum and Maximum throws. For example, a stored threshold of 0 shows as 0.1, and OK
        // saves it as 0.1.
        this.threshold.Value = Math.Clamp((decimal)threshold, this.threshold.Minimum, this.threshold.Maximum);
        seconds.Value = Math.Clamp((decimal)minimumSeconds, seconds.Minimum, seconds.Maximum);
        this.onePerMotion.Checked = onePerMotion;
        var zones = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        zones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); zones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        zones.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); zones.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        zones.Controls.Add(new Label { Text = "Zone de mouvement", AutoSize = true }, 0, 0); zones.Controls.Add(new Label { Text = "Zone de lecture du numéro", AutoSize = true }, 1, 0);
        zones.Controls.Add(motion, 0, 1); zones.Controls.Add(reading, 1, 1);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 90, Padding = new Padding(8) };
        var ok = new Button { Text = "Enregistrer", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Annuler", AutoSize = true, DialogResult = DialogResult.Cancel };
        panel.Controls.AddRange(new Control[] { new Label { Text = "Seuil de mouvement (% de pixels)", AutoSize = true }, this.threshold,
            new Label { Text = "Délai minimal entre captures (s)", AutoSize = true }, seconds, this.onePerMotion });
        // The flow break after the checkbox puts the two buttons on their own row, below the
        // numeric settings.
        panel.SetFlowBreak(this.onePerMotion, true); panel.Controls.Add(ok); panel.Controls.Add(cancel);
        AcceptButton = ok; CancelButton = cancel;
        Controls.Add(zones); Controls.Add(panel);
    }
}

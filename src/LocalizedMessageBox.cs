/*
 * Replaces MessageBox.Show. In French it forwards to the system box; in Turkish it builds its own
 * dialog, with the caption and text passed through L.T and Turkish button labels. Either way, the
 * value of the chosen button is returned.
 */
namespace TrackPixel;

public static class LocalizedMessageBox
{
    public static DialogResult Show(string text, string caption = "TrackPixel V2", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        => Show(null, text, caption, buttons, icon, defaultButton);

    public static DialogResult Show(IWin32Window? owner, string text, string caption = "TrackPixel V2", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        if (L.Language != "tr") return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
        using var form = new Form { Text = L.T(caption), Width = 760, Height = 430, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, Font = new Font("Segoe UI", 10) };
        // A read-only scrolling text box lets long messages be read and copied. It is added before
        // the bottom panel, so it is docked last and fills the space above the buttons.
        var box = new TextBox { ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = L.T(text), BorderStyle = BorderStyle.None, BackColor = SystemColors.Control };
        form.Controls.Add(box);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        form.Controls.Add(panel);
        // The right-to-left flow puts the first button on the far right. YesNoCancel lists Cancel,
        // No, Yes, so the buttons show Yes, No, Cancel from left to right.
        var choices = buttons switch { MessageBoxButtons.YesNo => new[] { DialogResult.No, DialogResult.Yes }, MessageBoxButtons.YesNoCancel => new[] { DialogResult.Cancel, DialogResult.No, DialogResult.Yes }, MessageBoxButtons.OKCancel => new[] { DialogResult.Cancel, DialogResult.OK }, _ => new[] { DialogResult.OK } };
        foreach (var result in choices)
        {
            // Each button carries its DialogResult, so clicking it closes the dialog with that
            // value.
            var button = new Button { AutoSize = true, Text = result == DialogResult.Yes ? "Evet" : result == DialogResult.No ? "Hayır" : result == DialogResult.Cancel ? "İptal" : "Tamam", DialogResult = result };
            panel.Controls.Add(button);
            // Cancel takes precedence over No: it is added first, stays the Escape button, and No
            // only takes that place when there is no Cancel.
            if (result == DialogResult.Cancel || result == DialogResult.No && form.CancelButton is null) form.CancelButton = button;
        }
        return form.ShowDialog(owner);
    }
}

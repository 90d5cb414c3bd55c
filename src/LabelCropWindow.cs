/*
 * Shows a modal dialog in which the user draws a tight rectangle around one number on a photo. The
 * user then confirms the number, a session name, a discipline and a sharing consent flag, which
 * defaults from the community configuration. After an OK result, the caller reads CropZone,
 * Number, Session, Discipline and Share. The OK handler keeps the dialog open until the crop,
 * number and session pass validation, while the optional unreadable button returns at once. The
 * photo is copied into memory and disposed when the form closes.
 */
namespace TrackPixel;
public sealed class LabelCropWindow : LocalizedForm {
    readonly RoiCanvas canvas; readonly Image image;
    readonly TextBox number = new() { Width = 80 }, session = new() { Width = 250 };
    readonly ComboBox discipline = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    readonly CheckBox share = new() { Text = "Autoriser ce recadrage à contribuer à l’apprentissage commun", AutoSize = true };
    public Zone CropZone => canvas.Selection; public string Number => number.Text.Trim(); public string Session => session.Text.Trim(); public string Discipline => discipline.Text; public bool Share => share.Checked;
    public LabelCropWindow(string path, string proposed, Zone region, bool allowUnreadable = false) {
        Text = "Recadrer et valider le numéro"; Size = new(1000, 800); StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10);
        // Copying into a new Bitmap lets the loaded image, and the file lock that Image.FromFile
        // holds, be released immediately.
        using (Image loaded = Image.FromFile(path)) image = new Bitmap(loaded);
        canvas = new RoiCanvas(image, region) { Dock = DockStyle.Fill };
        var instructions = new Label { Dock = DockStyle.Top, Height = 75, Text = "Tracez un rectangle serré autour d’un SEUL numéro complet, sans casque ni visage.\nLe logiciel recherchera ce numéro dans la zone OCR, même s’il change de position ou d’angle.\nLe numéro doit rester lisible et assez proche visuellement ; une correspondance reste à confirmer." };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 130, Padding = new Padding(8) }; share.Checked = CommunityClient.Config().Consent; number.Text = proposed; session.Text = DateTime.Now.ToString("yyyy-MM-dd") + " — séance"; discipline.Items.AddRange(Learning.Contract.Disciplines); discipline.SelectedIndex = 0;
        panel.Controls.AddRange(new Control[] { new Label { Text = "Numéro", AutoSize = true }, number, discipline, new Label { Text = "Épreuve / séance", AutoSize = true }, session }); panel.SetFlowBreak(session, true); panel.Controls.Add(share); panel.SetFlowBreak(share, true);
        var ok = new Button { Text = "Valider et mémoriser", AutoSize = true }; ok.Click += (_, _) => {
            // A selection whose width times height exceeds 0.9 counts as nearly the whole photo.
            // For example, 0.95 by 0.95 gives 0.9025 and is refused.
            if (CropZone.Width * CropZone.Height > .9f) { LocalizedMessageBox.Show("Tracez un rectangle autour du numéro : la photo entière ne peut pas servir de recadrage.", "TrackPixel V2"); return; }
            // The number must be 1 to 4 digits and the trimmed session at least 3 characters; only
            // then does setting DialogResult close the dialog.
            if (!System.Text.RegularExpressions.Regex.IsMatch(Number, "^[0-9]{1,4}$") || Session.Length < 3) { LocalizedMessageBox.Show("Numéro de 1 à 4 chiffres et nom de séance requis.", "TrackPixel V2"); return; } DialogResult = DialogResult.OK;
        };
        panel.Controls.Add(ok);
        if (allowUnreadable) {
            var unreadable = new Button { Text = "Numéro illisible", AutoSize = true };
            // Bypasses validation and returns OK with an empty Number, which is how the caller
            // learns the number could not be read.
            unreadable.Click += (_, _) => { number.Clear(); DialogResult = DialogResult.OK; };
            panel.Controls.Add(unreadable);
        }
        // The fill-docked canvas is added first so that it is docked last and takes the space left
        // between the top label and the bottom panel.
        Controls.Add(canvas); Controls.Add(instructions); Controls.Add(panel); FormClosed += (_, _) => image.Dispose();
    }
}

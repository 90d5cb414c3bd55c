using System.Text.RegularExpressions;
using TrackPixel;

namespace TrackPixel.Tests;

public class TurkishTests
{
    /// <summary>French words and letters that Turkish text never holds.</summary>
    static readonly Regex French = new(@"[éèêàùœ]|\b(le|la|les|des|du|une|et|pour|avec|sans|aux|est|sur)\b", RegexOptions.IgnoreCase);

    static IEnumerable<string> Visible(Form form)
    {
        // Showing raises Load, and DoEvents runs pending messages, so texts set at display time
        // are read too.
        form.Show(); Application.DoEvents();
        var texts = LocalizationTests.Texts(form).ToList();
        // Menu items are not controls, so top items and their first-level drop-down items are
        // added here.
        if (form.MainMenuStrip is { } menu)
            foreach (ToolStripMenuItem item in menu.Items) { texts.Add(item.Text); texts.AddRange(item.DropDownItems.Cast<ToolStripItem>().Select(x => x.Text)); }
        form.Hide();
        return texts;
    }

    [Fact]
    public void EveryWindowShowsNoFrenchTextInTurkish()
    {
        using var data = new TemporaryData();
        using var photo = TemporaryData.Plate("242");
        string path = data.Save(photo, "photo.png");
        L.Initialize(["--language=tr"]);
        try
        {
            var forms = new Form[]
            {
                new MainWindow(["--localization-test"], null), new CameraSettings(photo, new Zone(), 12, 3, true, null),
                new LearningWindow(() => null, () => true), new SoftwareLicenseWindow(),
                new CameraProfilesWindow(new Settings("cam.local", "Axis (adresse IP)", "", 12, 3, null, true, true, 3, null, 0, 0, true, 8, 8, true), ""),
                new LabelCropWindow(path, "", new Zone(), true), new SplashScreen(new SplashProgress()),
            };
            // ToList forces the lazy query, so each form is shown, read and disposed here, one
            // after another.
            var left = forms.SelectMany(f => { using (f) return Visible(f); }).Where(t => French.IsMatch(t)).ToList();
            Assert.Empty(left);
        }
        finally { L.Initialize(["--language=fr"]); }
    }

    [Fact]
    public void TypedTextStaysAndEscapeCancelsInTurkish()
    {
        L.Initialize(["--language=tr"]);
        try
        {
            using var form = new LocalizedForm();
            var notes = new RichTextBox();
            form.Controls.Add(notes);
            form.Show();
            // Text put in a box must come back as written, not translated.
            notes.Text = "Annuler";
            Assert.Equal("Annuler", notes.Text);
            Assert.Equal(DialogResult.Cancel, Escape(MessageBoxButtons.YesNoCancel));
            Assert.Equal(DialogResult.No, Escape(MessageBoxButtons.YesNo));
        }
        finally { L.Initialize(["--language=fr"]); }
    }

    /// <summary>Shows a box and presses Escape in it, as the key reaches a form.</summary>
    static DialogResult Escape(MessageBoxButtons buttons)
    {
        // The box's modal loop still pumps messages, so this timer fires while Show blocks; it
        // stops on the first hit so Escape is pressed once.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal) is not { } box) return;
            timer.Stop();
            // ProcessDialogKey is non-public; calling it delivers Escape the way a key press
            // reaches the form.
            typeof(Form).GetMethod("ProcessDialogKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(box, [Keys.Escape]);
        };
        timer.Start();
        return LocalizedMessageBox.Show("Enregistrer ?", buttons: buttons);
    }
}

/*
 * Runs a localization self-test that checks catalog and placeholder translation, and verifies that
 * user input and combo values stay unchanged. It then shows five windows and saves a PNG
 * screenshot and a text dump for each in a localization-test folder. L.Language must already be
 * Turkish, or the first check fails. The outcome is written to result.txt as PASS, or as FAIL with
 * the exception, and a failure sets exit code 1.
 */
using DrawingPoint = System.Drawing.Point;
using System.Drawing;
using System.Windows.Forms;
using TrackPixel.Learning;
namespace TrackPixel;
public static class LocalizationTests
{
    public static void Run()
    {
        string output = Path.Combine(AppContext.BaseDirectory, "localization-test"); Directory.CreateDirectory(output);
        // The data root points into the test folder before Init runs, so Init works there.
        Data.Root = Path.Combine(output, "data"); Data.Init();
        try
        {
            if (L.Language != "tr" || L.T("Paramètres caméra") != "Kamera ayarları") throw new Exception("Turkish catalog missing");
            if (L.T("Licence active jusqu’au 01/12/2027 • 2 postes autorisés") != "Lisans 01/12/2027 tarihine kadar geçerli • 2 bilgisayara izin veriliyor") throw new Exception("Dynamic licence text");
            // A plain editable text box must keep its text, while its placeholder must be
            // translated.
            using (var user = new TextBox { Text = "Photos", PlaceholderText = "Utilisateur" }) { L.Attach(user); if (user.Text != "Photos" || user.PlaceholderText != "Kullanıcı adı") throw new Exception("User input modified"); }
            // The item must remain the French string even though it is displayed translated.
            using (var combo = new ComboBox()) { combo.Items.Add("URL du flux (IP générique)"); L.Attach(combo); combo.SelectedIndex = 0; if ((string?)combo.SelectedItem != "URL du flux (IP générique)") throw new Exception("Canonical option changed"); }
            using (Bitmap b = new(800, 450))
            {
                // This generated frame with a drawn number is the image handed to the camera
                // settings window.
                using (var g = Graphics.FromImage(b)) { g.Clear(Color.DarkSlateGray); g.DrawString("242", new Font("Segoe UI", 55), Brushes.White, 330, 170); }
                using var main = new MainWindow(["--localization-test"], null); Show(main, "main", output);
                using var settings = new CameraSettings(b, new Zone(0,0,1,1), 12, 3, true, null); Show(settings, "camera", output);
                using var learning = new LearningWindow(() => null, () => true); Show(learning, "learning", output);
                using var license = new SoftwareLicenseWindow(); Show(license, "license", output);
                using var profiles = new CameraProfilesWindow(new Settings("192.168.0.90","Axis (adresse IP)","",12,3,null,true,true,3,null,0,0,true,8,8,true), ""); Show(profiles, "profiles", output);
                File.WriteAllText(Path.Combine(output, "result.txt"), "PASS Turkish labels, dynamic licence, canonical settings and user input preservation; five forms rendered. No camera or network used.");
            }
        }
        catch (Exception e) { File.WriteAllText(Path.Combine(output, "result.txt"), "FAIL " + e); Environment.ExitCode = 1; }
    }
    static void Show(Form f, string name, string output)
    {
        // DoEvents lets pending load and layout messages run before the form is drawn to the
        // bitmap.
        f.Show(); Application.DoEvents();
        using Bitmap image = new(f.Width, f.Height); f.DrawToBitmap(image, new Rectangle(DrawingPoint.Empty, f.Size)); image.Save(Path.Combine(output, name + ".png"));
        File.WriteAllLines(Path.Combine(output, name + "-texts.txt"), Texts(f)); f.Hide();
    }
    /// <summary>
    /// Yields texts depth-first, each parent before its children, with null texts as empty lines.
    /// </summary>
    internal static IEnumerable<string> Texts(Control c) { if (c is Label or Button or TabPage or CheckBox or Form) yield return c.Text ?? ""; foreach (Control child in c.Controls) foreach (var s in Texts(child)) yield return s; }
}

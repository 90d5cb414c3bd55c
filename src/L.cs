/*
 * Translates French interface text into Turkish at run time when Turkish is the chosen language,
 * and otherwise passes text through unchanged. Initialize sets the language from a command-line
 * switch, the saved preference file or the UI culture, and it must run before forms load because T
 * and Attach read Language. T resolves a string in this order: exact catalog lookup, cache,
 * placeholder patterns, line-by-line recursion, then whole-word fragment replacement. Attach walks
 * a control tree, rewriting texts and hooking events so that later texts and added controls are
 * translated too.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TrackPixel;

public static class L
{
    public static string Language { get; private set; } = "fr";
    static readonly string preference = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldevik", "TrackPixelV2", "language.json");
    /// <summary>
    /// Field initializers run in textual order, so the catalog must load before the patterns and
    /// fragments that are built from it.
    /// </summary>
    static readonly Dictionary<string, string> words = Load();
    /// <summary>
    /// Each key with {n} placeholders becomes an anchored regex in which every placeholder is a
    /// lazy capture of text without line breaks. For example, a key "A {0} B" matches "A 12 B",
    /// with 12 as the first capture.
    /// </summary>
    static readonly (Regex Source, string Target)[] patterns = words
        .Where(x => Regex.IsMatch(x.Key, "\\{\\d+\\}"))
        .Select(x => (new Regex("^" + Regex.Replace(Regex.Escape(x.Key), @"\\\{\d+\}", "([^\\r\\n]*?)") + "$",
            RegexOptions.CultureInvariant | RegexOptions.Singleline, TimeSpan.FromMilliseconds(50)), x.Value)).ToArray();
    /// <summary>
    /// Plain keys of at least three characters may be replaced inside longer text; shorter keys
    /// translate only on an exact match.
    /// </summary>
    static readonly Dictionary<string, string> fragments = words
        .Where(x => !x.Key.Contains('{') && x.Key.Length >= 3)
        .ToDictionary(x => x.Key, x => x.Value);
    /// <summary>
    /// Longest keys come first, so a phrase wins over a shorter key it contains. The letter
    /// lookarounds stop a key from matching inside a longer word.
    /// </summary>
    static readonly Regex fragmentPattern = new(string.Join("|", fragments.Keys.OrderByDescending(x => x.Length)
        .Select(x => @"(?<!\p{L})" + Regex.Escape(x) + @"(?!\p{L})")), RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Holds pattern and fragment results; the checks in T stop adding entries once about 2048 are
    /// stored, after which uncached text is recomputed on every call.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> cache = new();
    /// <summary>
    /// Marks controls that already have handlers; its weak keys still let disposed controls be
    /// collected.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, object> attached = new();
    static Dictionary<string, string> Load() { using var stream = typeof(L).Assembly.GetManifestResourceStream("TrackPixel.tr.json")!; return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!; }

    public static void Initialize(string[] args) {
        // An explicit switch wins, and any value other than tr means French. The self-test switch
        // without one keeps French and ignores the saved preference.
        var supplied = args.FirstOrDefault(x => x.StartsWith("--language=", StringComparison.Ordinal));
        if (supplied != null) Language = supplied.EndsWith("=tr", StringComparison.Ordinal) ? "tr" : "fr";
        else if (args.Contains("--self-test")) return;
        else {
            // A missing or unreadable preference file falls back to the UI culture.
            try { Language = JsonSerializer.Deserialize<string>(File.ReadAllText(preference)) == "tr" ? "tr" : "fr"; }
            catch { Language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr" ? "tr" : "fr"; }
        }
    }
    public static void SaveLanguage(string language) { Directory.CreateDirectory(Path.GetDirectoryName(preference)!); File.WriteAllText(preference, JsonSerializer.Serialize(language == "tr" ? "tr" : "fr")); }

    public static string T(string? text) {
        if (text == null) return "";
        if (Language != "tr" || text.Length == 0) return text;
        if (words.TryGetValue(text, out var exact)) return exact;
        if (cache.TryGetValue(text, out var known)) return known;
        var result = text;
        try {
            // The first matching pattern in catalog order wins. Each {n} in its target takes
            // capture n+1, counted by placeholder position in the key, and the capture is itself
            // translated when it is a catalog key.
            foreach (var (source, target) in patterns) {
                var match = source.Match(text);
                if (match.Success) {
                    result = Regex.Replace(target, @"\{(\d+)\}", m => { var raw = match.Groups[int.Parse(m.Groups[1].Value) + 1].Value;
                        return words.TryGetValue(raw, out var translated) ? translated : raw; });
                    if (cache.Count < 2048) cache.TryAdd(text, result);
                    return result;
                }
            }
            // Multi-line text is split so each line can still hit an exact key or pattern; the
            // joined result is returned without being cached.
            if (text.Contains('\n')) return string.Join("\n", text.Split('\n').Select(T));
            result = fragmentPattern.Replace(text, m => fragments[m.Value]);
        } catch (RegexMatchTimeoutException) { return text; }
        if (cache.Count < 2048) cache.TryAdd(text, result);
        return result;
    }

    public static void Attach(Control c) {
        // Combo boxes get black-on-white colours in every language.
        if (c is ComboBox localizedComboBox) {
            localizedComboBox.ForeColor = Color.Black;
            localizedComboBox.BackColor = Color.White;
        }
        // For French only the recursion runs, so no handlers are added.
        if (Language != "tr") { foreach (Control child in c.Controls) Attach(child); return; }
        // A control that is removed and added again keeps the handlers it already has.
        if (attached.TryGetValue(c, out _)) return;
        attached.Add(c, c);
        // Editable text boxes keep user input; only placeholders and read-only multiline content
        // are translated. The TextChanged handlers reassign only when the translation differs, so
        // their own assignment stops once the text is already translated.
        if (c is TextBoxBase tb) { if (tb is TextBox box) box.PlaceholderText = T(box.PlaceholderText); if (tb.ReadOnly && tb.Multiline) { tb.Text = T(tb.Text); tb.TextChanged += (_, _) => { var t = T(tb.Text); if (t != tb.Text) tb.Text = t; }; } }
        else if (c is not ComboBox and not ListBox and not NumericUpDown) { c.Text = T(c.Text); c.TextChanged += (_, _) => { var t = T(c.Text); if (t != c.Text) c.Text = t; }; }
        if (c is ComboBox combo) {
            combo.FormattingEnabled = true;
            // Items stay French, so selected values compare as before; only the displayed string
            // is translated.
            combo.Format += (_, e) => { if (e.ListItem is string s) e.Value = T(s); };
        }
        if (c is DataGridView grid) {
            foreach (DataGridViewColumn column in grid.Columns) column.HeaderText = T(column.HeaderText);
            grid.ColumnAdded += (_, e) => e.Column.HeaderText = T(e.Column.HeaderText);
            // Cell values are translated for display only; the underlying data is unchanged.
            grid.CellFormatting += (_, e) => { if (e.Value is string s) e.Value = T(s); };
        }
        // Only the top-level menu items present at this moment are translated.
        if (c.ContextMenuStrip is { } menu) foreach (ToolStripItem item in menu.Items) item.Text = T(item.Text);
        foreach (Control child in c.Controls) Attach(child);
        // Controls added later are attached as well.
        c.ControlAdded += (_, e) => { if (e.Control != null) Attach(e.Control); };
    }
}

public class LocalizedForm : Form
{
    /// <summary>
    /// Attaching before base.OnLoad translates the tree before the Load event handlers run.
    /// </summary>
    protected override void OnLoad(EventArgs e) { L.Attach(this); base.OnLoad(e); }
}

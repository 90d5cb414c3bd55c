/*
 * Main form that turns a camera stream into timed passages. ConnectCamera builds the stream
 * address, starts LibVLC and attaches a VideoFrames source. A 200 ms timer then hands each new
 * frame to Observe, which measures change in the motion zone and asks MotionGate whether to
 * capture. Record stores the frame as a photo and a Passage in passages.json, then can capture a
 * frame sequence and read the number. The passages list is shared by capture and by the review
 * panel, which validates, rereads or deletes the selected passage and refreshes the list through
 * RefreshList.
 */
using System.Text.RegularExpressions;
using LibVLCSharp.Shared;

namespace TrackPixel;

/// <summary>
/// Main window: camera and capture, review of the passages, and the menus that open the other
/// windows (saved cameras, settings, learning, licence, language, updates).
/// </summary>
public sealed class MainWindow : LocalizedForm
{
    /// <summary>
    /// Used when camera.json is missing. It sets the Axis kind, a 12 % threshold, 3 s between
    /// captures and one capture per motion. It also turns on automatic reading, 3 quiet seconds for
    /// the gate, and sequences of 8 frames before and 8 after with automatic validation.
    /// </summary>
    static readonly Settings Defaults = new("", Data.AxisKind, "", 12, 3, null, true, true, 3, null, 0, 0, true, 8, 8, true);
    /// <summary>
    /// With --localization-test, the learning timer and the licence refresh on Shown are skipped.
    /// </summary>
    readonly bool selfTest;
    readonly List<Passage> passages;
    readonly LeftScrollListBox list = new() { Dock = DockStyle.Fill, IntegralHeight = false, FormattingEnabled = true };
    readonly PictureBox live = new() { Dock = DockStyle.Top, Height = 220, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
    readonly PictureBox photo = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(12, 20, 28) };
    readonly ComboBox frames = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, FormattingEnabled = true };
    readonly TextBox number = new() { Width = 90 };
    readonly Label status = new() { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(6, 4, 6, 4) };
    readonly Label details = new() { AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
    /// <summary>
    /// The frame timer polls every 200 ms, so at most five frames a second reach Observe. The
    /// learning timer fires every 15 s.
    /// </summary>
    readonly System.Windows.Forms.Timer frameTimer = new() { Interval = 200 }, learningTimer = new() { Interval = 15000 };
    readonly MotionGate gate = new();
    readonly AutomaticLearning learning = new();
    readonly string engine = Recognition.EngineStatus();
    Settings settings;
    /// <summary>
    /// camera holds a status message, and an empty value means connected, in which case ShowStatus
    /// shows the gate state. The password is kept in this field, not in camera.json.
    /// </summary>
    string password = "", licence = "", camera = "Caméra déconnectée";
    LibVLC? vlc; Media? media; MediaPlayer? player; internal VideoFrames? video;
    /// <summary>
    /// previous is the grey image of the last observed frame and lastFrame its index, -1 for none.
    /// observing blocks a second Observe while one is still awaiting.
    /// </summary>
    byte[]? previous; long lastFrame = -1; bool observing;

    public MainWindow(string[] args, Action<double, string>? report)
    {
        selfTest = args.Contains("--localization-test");
        report?.Invoke(10, "Chargement des réglages");
        Data.Init();
        // A missing camera.json gives Defaults.
        settings = Data.Load("camera.json", Defaults);
        report?.Invoke(35, "Chargement des passages");
        passages = Data.Load("passages.json", new List<Passage>());
        report?.Invoke(60, "Préparation de l’interface");
        Text = "TrackPixel V2 — Vision & chronométrage"; Size = new(1280, 800); MinimumSize = new(900, 600); StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10);
        var menu = new MenuStrip();
        menu.Items.Add(Submenu("Caméra", ("Caméras enregistrées…", OpenProfiles), ("Paramètres caméra…", OpenSettings), ("Connecter la caméra", Connect), ("Déconnecter la caméra", Disconnect)));
        menu.Items.Add(Submenu("Apprentissage IA", ("Ouvrir Apprentissage IA…", OpenLearning)));
        menu.Items.Add(Submenu("Licence", ("Licence…", OpenLicence)));
        menu.Items.Add(Submenu("Langue", ("Français", () => ChooseLanguage("fr")), ("Türkçe", () => ChooseLanguage("tr"))));
        menu.Items.Add(Submenu("Aide", ("Rechercher une mise à jour…", CheckUpdates)));
        var review = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 92, Padding = new Padding(6) };
        var validate = new Button { Text = "Valider le numéro", AutoSize = true };
        var reread = new Button { Text = "Relire", AutoSize = true };
        var delete = new Button { Text = "Supprimer le passage", AutoSize = true };
        review.Controls.AddRange(new Control[] { new Label { Text = "Image", AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, frames, new Label { Text = "Numéro", AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, number, validate, reread, delete, details });
        review.SetFlowBreak(delete, true);
        var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        split.Panel1.Controls.Add(list); split.Panel1.Controls.Add(live);
        split.Panel2.Controls.Add(photo); split.Panel2.Controls.Add(review);
        Controls.Add(split); Controls.Add(status); Controls.Add(menu); MainMenuStrip = menu;
        // The splitter distance is set on Load, once the form has its size, so the left panel
        // starts 380 pixels wide.
        Load += (_, _) => split.SplitterDistance = 380;
        // Each passage shows its detection time, or its record time when there is none, in local
        // hours, followed by number and recognition, both passed through L.T.
        list.Format += (_, e) => { if (e.ListItem is Passage p) e.Value = $"{(p.DetectedAt ?? p.Time).ToLocalTime():HH:mm:ss} • {L.T(p.Number)} • {L.T(p.Recognition)}"; };
        list.SelectedIndexChanged += (_, _) => ShowSelected();
        frames.Format += (_, e) => { if (e.ListItem is SequenceFrame f) e.Value = L.T($"Image {f.Index}"); };
        // Entry 0 is a string, not a SequenceFrame, so it shows the passage photo. Any other entry
        // shows that frame's file from the sequence.
        frames.SelectedIndexChanged += (_, _) => { if (Selected is { } p) Show(frames.SelectedItem is SequenceFrame f ? PassageSequence.PathOf(p.Id, f) : p.Photo); };
        validate.Click += (_, _) => ValidateSelected();
        reread.Click += async (_, _) => await Reread();
        delete.Click += (_, _) => DeleteSelected();
        // Ticks with no frame yet do nothing. Observe itself drops repeated frames and overlapping
        // calls.
        frameTimer.Tick += async (_, _) => { if (video?.Latest is { } frame) await Observe(frame); };
        learningTimer.Tick += async (_, _) => { await learning.Tick(() => video is null); ShowStatus(); };
        // Disposal disconnects the camera before freeing the timers, the learning component and
        // LibVLC.
        Disposed += (_, _) => { Disconnect(); learningTimer.Dispose(); frameTimer.Dispose(); learning.Dispose(); vlc?.Dispose(); };
        report?.Invoke(85, "Vérification de la licence");
        // IsValid fills licence with the text shown in the status bar. Its boolean is ignored
        // here, and Connect checks it again.
        SoftwareLicense.IsValid(out licence);
        RefreshList();
        if (!selfTest)
        {
            learningTimer.Start();
            // Once the window is first shown, the licence is refreshed asynchronously and one
            // learning tick runs without waiting 15 s.
            Shown += async (_, _) => { licence = await SoftwareLicense.RefreshAtStartup(); ShowStatus(); await learning.Tick(() => video is null); };
        }
        ShowStatus();
        report?.Invoke(100, "Prêt");
    }

    ToolStripMenuItem Submenu(string title, params (string Text, Action Click)[] items)
    {
        var menu = new ToolStripMenuItem(L.T(title));
        // Title and item texts are translated once, when the menu is built.
        foreach (var (text, click) in items) menu.DropDownItems.Add(L.T(text), null, (_, _) => click());
        return menu;
    }

    Passage? Selected => list.SelectedItem as Passage;

    void ShowStatus()
    {
        // A missing video or a non-empty camera message comes first. Otherwise the status shows
        // the gate's waiting-for-calm state, then any video error, then active detection. For
        // example, after Attach sets camera to "" the gate state shows, and after an IOException
        // in Observe its message shows.
        string state = video is null || camera.Length > 0 ? camera : gate.WaitingForCalm ? "Caméra connectée — en attente de calme" : video.Error ?? "Caméra connectée — détection active";
        status.Text = state + " • " + licence + "\n" + engine + " • " + passages.Count + " passage(s)";
    }

    void RefreshList()
    {
        // The selection is restored by id after the rebuild. FirstOrDefault gives null when the
        // passage is gone, which clears the selection.
        var keep = Selected?.Id;
        list.BeginUpdate(); list.Items.Clear();
        // Newest first, by detection time or else record time.
        foreach (var p in passages.OrderByDescending(p => p.DetectedAt ?? p.Time)) list.Items.Add(p);
        list.EndUpdate();
        list.SelectedItem = list.Items.Cast<Passage>().FirstOrDefault(p => p.Id == keep);
        ShowStatus();
    }

    void ShowSelected()
    {
        frames.Items.Clear(); details.Text = "";
        if (Selected is not { } p) { Show(null); number.Text = ""; return; }
        // Only a number of 1 to 4 digits is put in the box. Any other text, such as the
        // placeholder, leaves the box empty.
        number.Text = Regex.IsMatch(p.Number, "^[0-9]{1,4}$") ? p.Number : "";
        details.Text = p.Recognition;
        // Entry 0 stands for the passage photo, and sequence frames follow when a manifest loads.
        // A failing manifest only puts its message in details.
        frames.Items.Add("Photo du passage");
        try { if (PassageSequence.Load(p.Id) is { } manifest) foreach (var f in manifest.Frames) frames.Items.Add(f); }
        catch (Exception ex) { details.Text = ex.Message; }
        frames.SelectedIndex = 0;
        Show(p.Photo);
    }

    /// <summary>
    /// A missing file or an unreadable image clears the picture.
    /// </summary>
    void Show(string? path) => Replace(photo, path is not null && File.Exists(path) ? Picture(File.ReadAllBytes(path)) : null);

    static Bitmap? Picture(byte[] bytes)
    {
        // The image is copied into a new Bitmap, so it no longer depends on the stream disposed on
        // return. Bytes that are not an image raise ArgumentException and give null.
        try { using var stream = new MemoryStream(bytes); using var image = Image.FromStream(stream); return new Bitmap(image); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// The new image is set before the old one is disposed, so the box never holds a disposed
    /// image.
    /// </summary>
    static void Replace(PictureBox box, Image? image) { var old = box.Image; box.Image = image; old?.Dispose(); }

    void ValidateSelected()
    {
        if (Selected is not { } p) { LocalizedMessageBox.Show(this, "Sélectionnez un passage.", "TrackPixel V2"); return; }
        string value = number.Text.Trim();
        // Same rule as when filling the box: "0427" passes, while "12345" or "12a" is refused.
        if (!Regex.IsMatch(value, "^[0-9]{1,4}$")) { LocalizedMessageBox.Show(this, "Numéro de 1 à 4 chiffres requis.", "TrackPixel V2"); return; }
        // The chosen frame, or null for entry 0, is passed with the number. Only I/O and access
        // errors are caught, and the list is refreshed either way.
        try { PassageSequence.Validate(passages, p.Id, frames.SelectedItem as SequenceFrame, value, "Validé manuellement"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LocalizedMessageBox.Show(this, ex.Message, "Validation impossible"); }
        RefreshList(); ShowSelected();
    }

    async Task Reread()
    {
        if (Selected is not { } p) return;
        details.Text = "Lecture en cours…";
        // The stored photo is read with the zone, angle and digit count saved in the passage at
        // capture time, not with the current settings.
        var (value, recognition) = await Recognition.Read(p.Photo, p.ReadingZone ?? new Zone(), p.OcrAngle, p.ExpectedDigits);
        // Update applies the reading only if the passage still exists after the await.
        Update(p.Id, x => x with { Number = value, Recognition = recognition });
    }

    void DeleteSelected()
    {
        if (Selected is not { } p) return;
        // No is the default button, so Enter alone does not delete.
        if (LocalizedMessageBox.Show(this, "Supprimer ce passage et sa photo ?", "Supprimer le passage", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // If deleting the passage throws an IOException, its sequence is not discarded.
        try { PassageDeletion.Delete(passages, p.Id); PassageSequence.Discard(p.Id); }
        catch (IOException ex) { LocalizedMessageBox.Show(this, ex.Message, "Suppression impossible"); }
        RefreshList(); ShowSelected();
    }

    /// <summary>Replaces a passage that may have been validated or deleted meanwhile, then saves.</summary>
    void Update(string id, Func<Passage, Passage> change)
    {
        // The index is looked up on each call. -1 means the passage is gone, and then nothing
        // changes or is saved.
        int index = passages.FindIndex(x => x.Id == id);
        if (index < 0) return;
        passages[index] = change(passages[index]);
        Data.Save("passages.json", passages);
        // The detail view is refreshed only when the changed passage is still the selected one.
        RefreshList(); if (Selected?.Id == id) ShowSelected();
    }

    void OpenProfiles()
    {
        using var window = new CameraProfilesWindow(settings, password);
        if (window.ShowDialog(this) != DialogResult.OK) return;
        // The chosen camera is saved at once, but a running stream keeps its old source until the
        // next Connect, as the status text says.
        settings = window.Settings; password = window.Password; Data.Save("camera.json", settings);
        camera = video is null ? "Caméra déconnectée" : "Reconnectez la caméra pour utiliser ce choix";
        ShowStatus();
    }

    void OpenSettings()
    {
        // The preview comes from the latest live frame, else the selected passage's photo, else a
        // blank 1280×720 bitmap, so zones can be drawn without a camera. The using keeps the
        // bitmap alive while the dialog uses it.
        using var preview = (video?.Latest is { } frame ? Picture(frame.Jpeg) : null)
            ?? (Selected is { } p && File.Exists(p.Photo) ? Picture(File.ReadAllBytes(p.Photo)) : null) ?? new Bitmap(1280, 720);
        using var window = new CameraSettings(preview, settings.MotionZone ?? new Zone(), settings.Threshold, settings.MinimumSeconds, settings.OnePerMotion, settings.ReadingZone);
        if (window.ShowDialog(this) != DialogResult.OK) return;
        // Only the dialog's fields are replaced. Observe reads settings on each frame, so a new
        // zone or threshold applies from the next frame. Gray always gives 160×90 values, so the
        // previous frame stays comparable after the zone changes.
        settings = settings with { MotionZone = window.MotionZone, ReadingZone = window.ReadingZone, Threshold = window.Threshold, MinimumSeconds = window.MinimumSeconds, OnePerMotion = window.OnePerMotion };
        Data.Save("camera.json", settings);
    }

    /// <summary>
    /// The learning window gets the current selection and the camera state as callbacks, and the
    /// list is refreshed once it closes.
    /// </summary>
    void OpenLearning() { using var window = new LearningWindow(() => Selected, () => video is null); window.ShowDialog(this); RefreshList(); }

    void OpenLicence() { using var window = new SoftwareLicenseWindow(); window.ShowDialog(this); SoftwareLicense.IsValid(out licence); ShowStatus(); }

    void ChooseLanguage(string language)
    {
        L.SaveLanguage(language);
        LocalizedMessageBox.Show(this, "La langue choisie s’appliquera au prochain démarrage de TrackPixel.", "Langue");
    }

    /// <summary>
    /// async void because it runs from a menu click. Every error, network ones included, is shown
    /// here, since none can reach a caller.
    /// </summary>
    async void CheckUpdates()
    {
        try
        {
            var check = await SoftwareUpdates.Check();
            // No release means the offered version is not newer, and the message says so.
            if (check.Release is null) { LocalizedMessageBox.Show(this, check.Message, "Mise à jour"); return; }
            if (LocalizedMessageBox.Show(this, check.Message + "\n" + check.Release.Notes + "\n\nTélécharger cette mise à jour ?", "Mise à jour", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // Download checks size and hash and records a pending installer, which
            // InstallAfterExit starts later.
            await SoftwareUpdates.Download(check.Release);
            LocalizedMessageBox.Show(this, "Mise à jour téléchargée et vérifiée. Elle sera installée à la fermeture de TrackPixel.", "Mise à jour");
        }
        catch (Exception ex) { LocalizedMessageBox.Show(this, ex.Message, "Mise à jour impossible"); }
    }

    /// <summary>The camera is only connected with a valid licence.</summary>
    void Connect()
    {
        // Does nothing when a frame source is already attached.
        if (video is not null) return;
        if (!SoftwareLicense.IsValid(out licence)) { ShowStatus(); LocalizedMessageBox.Show(this, licence, "Licence"); return; }
        // Any failure goes through Disconnect, which releases a player, media or frame source
        // created before it.
        try { ConnectCamera(); }
        catch (Exception ex) { Disconnect(); LocalizedMessageBox.Show(this, ex.Message, "Connexion impossible"); }
    }

    internal void ConnectCamera()
    {
        // An invalid address throws here, before LibVLC is touched.
        var source = Data.Source(settings.Address, settings.Kind, settings.User, password);
        // LibVLC is created once and reused across connections. Only the form's disposal frees it.
        if (vlc is null) { Core.Initialize(); vlc = new LibVLC("--no-audio", "--no-xlib", "--avcodec-hw=none"); }
        media = new Media(vlc, new Uri(source));
        player = new MediaPlayer(media);
        // Attach resets the motion state and starts the frame timer before playback begins.
        Attach(new VideoFrames(player));
        player.Play();
    }

    /// <summary>Starts watching a frame source: motion gate reset, background training stopped.</summary>
    internal void Attach(VideoFrames frames)
    {
        // Clearing previous makes the first frame count as 0 % change, so a reconnect is not
        // compared with an old scene. Setting camera to "" switches the status to the gate state.
        video = frames; previous = null; lastFrame = -1; gate.Reset(); camera = "";
        learning.InterruptTraining();
        frameTimer.Start(); ShowStatus();
    }

    void Disconnect()
    {
        frameTimer.Stop();
        // The timer stops first, so no tick reaches Observe while the player, media and frame
        // source are being released.
        player?.Stop(); player?.Dispose(); player = null; media?.Dispose(); media = null;
        video?.Dispose(); video = null; previous = null;
        camera = "Caméra déconnectée";
        // Guarded because Disconnect also runs from the Disposed handler.
        if (!IsDisposed) { Replace(live, null); ShowStatus(); }
    }

    /// <summary>
    /// One new frame: live picture, percentage of changed pixels in the motion zone, and a
    /// passage when the motion gate opens.
    /// </summary>
    internal async Task<Passage?> Observe(VideoFrame frame)
    {
        // Drops a frame already seen, one with the same index as the last, and any tick that
        // arrives while a previous Observe is still awaiting.
        if (observing || frame.Index == lastFrame) return null;
        observing = true;
        try
        {
            lastFrame = frame.Index;
            var zone = settings.MotionZone ?? new Zone();
            // The frame is decoded once, for both the motion measure and the live picture.
            var (picture, gray, percent) = await Task.Run(() => { var p = Picture(frame.Jpeg)!; var g = Motion.Gray(p, zone); return (p, g, previous is null ? 0 : Motion.Changed(previous, g)); });
            // The next frame is compared with this one, so change is measured frame to frame, not
            // against a fixed background.
            previous = gray;
            Replace(live, picture);
            // The gate gets the percentage, the frame time and the current settings, and returns
            // true when a capture is due.
            bool capture = gate.Observe(percent, frame.Time, settings.Threshold, settings.MinimumSeconds, settings.OnePerMotion, settings.QuietSeconds);
            ShowStatus();
            return capture ? await Record(frame) : null;
        }
        catch (IOException ex) { camera = ex.Message; ShowStatus(); return null; }
        finally { observing = false; }
    }

    async Task<Passage> Record(VideoFrame frame)
    {
        // One GUID without dashes names both the passage and its photo file.
        string id = Guid.NewGuid().ToString("N"), file = Path.Combine(Data.Photos, id + ".jpg");
        // Throws IOException below 200 MB free, which Observe catches and shows as the camera
        // status.
        CaptureStorage.EnsureSpace(Data.Photos);
        File.WriteAllBytes(file, frame.Jpeg);
        // The passage starts with the "À vérifier" placeholder, which Record later tests to know
        // whether the operator has changed the number. The reading settings are copied in, so a
        // later reread uses them.
        var passage = new Passage(id, DateTimeOffset.Now, "À vérifier", file, "auto-detect", "À vérifier", settings.ReadingZone, settings.OcrAngle, settings.ExpectedDigits, frame.Time);
        passages.Add(passage); Data.Save("passages.json", passages); RefreshList();
        // The sequence capture is not awaited, so reading the number does not wait for the later
        // frames. Sequence handles its own I/O and access errors.
        if (settings.KeepSequence) _ = Sequence(id, frame);
        if (!settings.AutoRead) return passage;
        var (value, recognition) = await Recognition.Read(file, settings.ReadingZone ?? new Zone(), settings.OcrAngle, settings.ExpectedDigits);
        // A passage validated or deleted while it was being read keeps what the operator did.
        if (passages.FirstOrDefault(x => x.Id == id) is { Number: "À vérifier" }) Update(id, x => x with { Number = value, Recognition = recognition });
        // Returns the stored version, which may hold the read number, or the original passage if
        // it has been deleted.
        return passages.FirstOrDefault(x => x.Id == id) ?? passage;
    }

    async Task Sequence(string id, VideoFrame frame)
    {
        try
        {
            // Frames around the trigger are taken from the live source. ValidateSequence then acts
            // only if the manifest asks for automatic validation.
            await PassageSequence.Capture(id, video, frame, settings.FramesBefore, settings.FramesAfter, settings.AutoValidate);
            await ValidateSequence(id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { camera = ex.Message; ShowStatus(); }
    }

    /// <summary>
    /// Reads each frame of a sequence whose manifest asks for it; a number agreed on by the
    /// frames is validated with the first frame that gave it.
    /// </summary>
    internal async Task<Passage?> ValidateSequence(string id)
    {
        // Nothing happens unless the manifest loads with AutoValidate set and the passage still
        // exists.
        if (PassageSequence.Load(id) is not { AutoValidate: true } manifest || passages.FirstOrDefault(x => x.Id == id) is not { } passage) return null;
        var consensus = new FrameConsensus();
        var readings = new List<(SequenceFrame Frame, string Number)>();
        foreach (var f in manifest.Frames)
        {
            // Each frame is read in turn, with the passage's own zone, angle and digit count.
            var (value, _) = await Recognition.Read(PassageSequence.PathOf(id, f), passage.ReadingZone ?? new Zone(), passage.OcrAngle, passage.ExpectedDigits);
            consensus.Observe(f.Index, value); readings.Add((f, value));
        }
        // Without an agreed number, the passage stays as it is.
        if (consensus.Accepted is not { } accepted) return null;
        // The first frame whose reading equals the accepted number is passed as the frame that
        // validated it.
        var validated = PassageSequence.Validate(passages, id, readings.First(r => r.Number == accepted).Frame, accepted, "Validé automatiquement — lecture concordante sur plusieurs images");
        RefreshList();
        return validated;
    }
}

/// <summary>Share of changed pixels between two frames, compared inside a zone on a small grey image.</summary>
static class Motion
{
    /// <summary>
    /// Frames are shrunk to 160×90, so every grey image has 14,400 values. A pixel counts as
    /// changed when its grey level moves by more than 25 out of 255.
    /// </summary>
    const int Width = 160, Height = 90, Difference = 25;

    public static byte[] Gray(Image source, Zone zone)
    {
        using var small = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        // Only the zone's pixel rectangle of the source is stretched onto the small bitmap.
        using (var g = Graphics.FromImage(small)) g.DrawImage(source, new Rectangle(0, 0, Width, Height), zone.Pixels(source.Width, source.Height), GraphicsUnit.Pixel);
        var data = small.LockBits(new Rectangle(0, 0, Width, Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, small.PixelFormat);
        // Rows are padded to Stride bytes, so the copy and the loop both index by Stride. At 24
        // bits a 160-pixel row takes 480 bytes.
        var raw = new byte[data.Stride * Height];
        System.Runtime.InteropServices.Marshal.Copy(data.Scan0, raw, 0, raw.Length);
        small.UnlockBits(data);
        var gray = new byte[Width * Height];
        // Grey uses weights of 30, 59 and 11 hundredths on red, green and blue. Bytes are stored
        // blue, green, red, so raw[i + 2] is red. For example, pure red 255 gives 76.
        for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++)
        { int i = y * data.Stride + x * 3; gray[y * Width + x] = (byte)((raw[i + 2] * 30 + raw[i + 1] * 59 + raw[i] * 11) / 100); }
        return gray;
    }

    /// <summary>
    /// Percentage of positions whose grey values differ by more than 25. For example, 720 changed
    /// values out of 14,400 give 5.
    /// </summary>
    public static double Changed(byte[] before, byte[] after) => 100.0 * before.Where((v, i) => Math.Abs(v - after[i]) > Difference).Count() / before.Length;
}

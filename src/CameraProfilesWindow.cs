/*
 * Dialog for stored camera profiles. Selecting a list entry fills the fields from that profile and
 * its revealed password. Save writes the fields back through CameraProfiles and reloads the list.
 * Use first checks that the fields build a stream address, then exposes them through Settings and
 * Password and closes with OK. The field editing records which profile the fields came from, and
 * Save passes that profile's id, or null when none is being edited.
 */
namespace TrackPixel;

/// <summary>
/// Saved cameras: choose one, edit or add it, then use it as the current camera.
/// </summary>
public sealed class CameraProfilesWindow : LocalizedForm
{
    readonly ListBox list = new() { Dock = DockStyle.Left, Width = 230 };
    readonly TextBox name = new() { Width = 380 }, address = new() { Width = 380 }, user = new() { Width = 380, PlaceholderText = "Utilisateur" };
    readonly TextBox password = new() { Width = 380, UseSystemPasswordChar = true };
    readonly ComboBox kind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };
    readonly CheckBox remember = new() { Text = "Mémoriser le mot de passe sur ce poste", AutoSize = true };
    /// <summary>
    /// Profile the fields were filled from, or null while a new camera is being entered. Its Camera
    /// supplies every setting that Edited does not take from the fields.
    /// </summary>
    CameraProfile? editing;
    public Settings Settings { get; private set; }
    public string Password { get; private set; }

    public CameraProfilesWindow(Settings current, string password)
    {
        // These keep the caller's values until Use replaces them, so a dialog closed any other way
        // changes nothing for the caller.
        Settings = current; Password = password;
        Text = "Caméras enregistrées"; Size = new(720, 480); StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10);
        kind.Items.AddRange(new object[] { Data.AxisKind, Data.UrlKind });
        // Fields start from the current camera with no profile selected, so a first Save passes a
        // null id.
        Fill(null, current, password);
        var form = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12) };
        form.Controls.AddRange(new Control[] { new Label { Text = "Nom", AutoSize = true }, name, new Label { Text = "Type de caméra", AutoSize = true }, kind,
            new Label { Text = "Adresse IP ou URL du flux", AutoSize = true }, address, new Label { Text = "Identifiants", AutoSize = true }, user, this.password, remember });
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50 };
        var add = new Button { Text = "Nouvelle caméra", AutoSize = true };
        var save = new Button { Text = "Enregistrer", AutoSize = true };
        var use = new Button { Text = "Utiliser cette caméra", AutoSize = true };
        buttons.Controls.AddRange(new Control[] { add, save, use });
        // The new camera keeps the current camera's other settings but blanks the address, user
        // and password. ClearSelected raises the list handler, which returns because nothing is
        // selected.
        add.Click += (_, _) => { list.ClearSelected(); Fill(null, current with { Address = "", User = "" }, ""); };
        list.SelectedIndexChanged += (_, _) =>
        {
            if (list.SelectedItem is not CameraProfile profile) return;
            // If the stored password cannot be revealed, the profile still loads with an empty
            // password and the error is shown.
            try { Fill(profile, profile.Camera, CameraProfiles.Reveal(profile)); }
            catch (Exception ex) { Fill(profile, profile.Camera, ""); LocalizedMessageBox.Show(this, ex.Message, "Caméras enregistrées"); }
        };
        // The returned profile becomes editing, so Reload re-selects it and the next Save passes
        // its id again.
        save.Click += (_, _) => Try(() => { editing = CameraProfiles.Save(editing?.Id, name.Text, Edited(), this.password.Text, remember.Checked); Reload(); });
        use.Click += (_, _) => Try(() =>
        {
            var settings = Edited();
            // The address is built only to validate the fields. An empty or invalid address, or an
            // unknown kind, throws, Try shows the message and the dialog stays open.
            Data.Source(settings.Address, settings.Kind, settings.User, this.password.Text);
            Settings = settings; Password = this.password.Text; DialogResult = DialogResult.OK;
        });
        Controls.Add(form); Controls.Add(list); Controls.Add(buttons);
        Reload();
    }

    /// <summary>
    /// Only address, kind and user come from the fields, trimmed. Every other setting comes from
    /// the edited profile's camera, or from Settings when no profile is edited. An unselected kind
    /// falls back to the Axis kind.
    /// </summary>
    Settings Edited() => (editing?.Camera ?? Settings) with { Address = address.Text.Trim(), Kind = (string?)kind.SelectedItem ?? Data.AxisKind, User = user.Text.Trim() };

    void Fill(CameraProfile? profile, Settings settings, string secret)
    {
        editing = profile; name.Text = profile?.Name ?? ""; address.Text = settings.Address; user.Text = settings.User; password.Text = secret;
        // Any kind other than the URL kind shows as Axis. Remember starts ticked for a new camera,
        // and for a profile only when it holds a protected password.
        kind.SelectedItem = settings.Kind == Data.UrlKind ? Data.UrlKind : Data.AxisKind; remember.Checked = profile is null || profile.ProtectedPassword.Length > 0;
    }

    void Reload()
    {
        // The id is kept before the list is cleared, and profiles are matched by id. Setting
        // SelectedItem raises the list handler, which refills the fields from the reloaded
        // profile.
        var keep = editing?.Id;
        list.Items.Clear();
        foreach (var profile in CameraProfiles.Load()) { list.Items.Add(profile); if (profile.Id == keep) list.SelectedItem = profile; }
    }

    void Try(Action action)
    {
        try { action(); }
        catch (Exception ex) { LocalizedMessageBox.Show(this, ex.Message, "Caméras enregistrées"); }
    }
}

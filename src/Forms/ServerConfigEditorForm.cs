/*
 * Edits a game server's configuration files in one of two ways, chosen per entry in the file
 * combo. A config template's fields can be edited in a grid through the host's
 * ConfigTemplateService, with a preview of changed lines before saving. Any other listed config
 * file can be edited as raw text written straight to disk. Paths are always resolved per server
 * through ResolvePath. LoadSelected refreshes the view after every selection, reload and save, and
 * Save records a Config event in the host's event log on success.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Edits a server's config files from its game profile: a config template's fields through
/// ConfigTemplateService (loaded from the file, previewed and saved back in the file's format), or a
/// listed config file as plain text.
/// </summary>
public sealed class ServerConfigEditorForm : ElsatiaForm
{
    private readonly AppHost _host;
    private readonly ServerInstance _server;
    private readonly ComboBox _files = new() { Name = "files", DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
    private readonly Label _path = new() { Name = "path", AutoSize = true, ForeColor = UiTheme.MutedText };
    private readonly Label _description = new() { Name = "description", AutoSize = true, ForeColor = UiTheme.MutedText };
    /// <summary>
    /// The Key and Section columns are read-only. Only Value can change, and FieldValues reads back
    /// exactly the Key and Value columns.
    /// </summary>
    private readonly DataGridView _fields = new() { Name = "fields", Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly TextBox _text = new() { Name = "text", Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, AcceptsTab = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9) };
    private readonly TextBox _preview = new() { Name = "preview", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9) };
    private readonly Button _previewButton = new() { Name = "previewChanges", Text = "Preview Changes" };
    private readonly Label _status = new() { Name = "status", AutoSize = true };

    public ServerConfigEditorForm(AppHost host, ServerInstance server, GameProfile profile)
    {
        _host = host;
        _server = server;
        Text = "Config Editor - " + server.Name;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(980, 680);
        MinimumSize = new Size(720, 480);

        var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(12, 12, 12, 4) };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        UiTheme.StyleComboBox(_files);
        top.Controls.Add(new Label { Text = "Config", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        top.Controls.Add(_files, 1, 0);
        top.Controls.Add(_path, 1, 1);
        top.Controls.Add(_description, 1, 2);

        UiTheme.StyleGrid(_fields);
        _fields.Columns.Add("Key", "Setting");
        _fields.Columns.Add("Section", "Section");
        _fields.Columns.Add("Value", "Value");
        _fields.Columns[0].ReadOnly = true;
        _fields.Columns[1].ReadOnly = true;
        _fields.Columns[2].FillWeight = 180;
        UiTheme.StyleTextBox(_text);
        UiTheme.StyleTextBox(_preview);

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = UiTheme.Background };
        split.Panel1.Padding = new Padding(12, 4, 12, 4);
        split.Panel2.Padding = new Padding(12, 4, 12, 4);
        split.Panel1.Controls.Add(_fields);
        // The fields grid and the text box share the top panel, and LoadSelected shows whichever
        // one matches the selected entry.
        split.Panel1.Controls.Add(_text);
        split.Panel2.Controls.Add(_preview);

        var save = new Button { Name = "save", Text = "Save" };
        var reload = new Button { Name = "reload", Text = "Reload" };
        var close = new Button { Name = "close", Text = "Close", DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(save);
        UiTheme.StyleSecondaryButton(_previewButton);
        UiTheme.StyleSecondaryButton(reload);
        UiTheme.StyleSecondaryButton(close);
        save.Click += (_, _) => Save();
        reload.Click += (_, _) => LoadSelected();
        _previewButton.Click += (_, _) => Preview();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // Right-to-left flow places Close at the far right, followed by Save, Preview Changes,
        // Reload, and then the status label.
        buttons.Controls.AddRange([close, save, _previewButton, reload, _status]);

        // The fill-docked split is added before the top and bottom panels so that it takes only
        // the space they leave.
        Controls.Add(split);
        Controls.Add(top);
        Controls.Add(buttons);
        CancelButton = close;

        // Templates come first, so when a profile has any, the first template is what opens
        // initially.
        foreach (var template in profile.ConfigTemplates) _files.Items.Add(new Entry(template, null));
        // Listed files that a template already covers are not offered twice.
        foreach (var file in profile.ConfigFiles.Where(f => !profile.ConfigTemplates.Any(t => SamePath(t.FilePath, f.Path))))
        {
            _files.Items.Add(new Entry(null, file));
        }
        // Subscribed before SelectedIndex is set, so selecting the first entry runs LoadSelected
        // immediately.
        _files.SelectedIndexChanged += (_, _) => LoadSelected();
        if (_files.Items.Count > 0)
        {
            _files.SelectedIndex = 0;
        }
        else
        {
            _status.Text = "The " + profile.DisplayName + " profile lists no config files.";
            save.Enabled = false;
            _previewButton.Enabled = false;
        }
    }

    /// <summary>
    /// Exactly one of Template or File is set, as built in the constructor. ToString supplies the
    /// combo text and also the name used in the Config event logged by Save.
    /// </summary>
    private sealed record Entry(ConfigTemplate? Template, ConfigFileDefinition? File)
    {
        public override string ToString() => Template != null
            ? Template.DisplayName + " (settings)"
            : File!.Name + " (text)";
    }

    private Entry? Selected => _files.SelectedItem as Entry;

    /// <summary>
    /// Both paths are resolved for this server before comparing, ignoring case, so different
    /// spellings of the same file are treated as equal.
    /// </summary>
    private bool SamePath(string a, string b) =>
        string.Equals(_host.ConfigTemplates.ResolvePath(_server, a), _host.ConfigTemplates.ResolvePath(_server, b), StringComparison.OrdinalIgnoreCase);

    private string SelectedPath(Entry entry) =>
        _host.ConfigTemplates.ResolvePath(_server, entry.Template?.FilePath ?? entry.File!.Path);

    private void LoadSelected()
    {
        var entry = Selected;
        if (entry == null) return;
        _preview.Clear();
        _status.ForeColor = UiTheme.Text;
        var path = SelectedPath(entry);
        // A missing file is not an error: templates fall back to default values and text entries
        // start empty, and Save creates the file.
        _path.Text = path + (File.Exists(path) ? "" : "  (not created yet)");
        try
        {
            if (entry.Template is { } template)
            {
                _description.Text = template.Description;
                _fields.Rows.Clear();
                var values = _host.ConfigTemplates.LoadValues(_server, template);
                foreach (var field in template.Fields)
                {
                    // A key absent from the loaded values shows the template field's DefaultValue
                    // instead.
                    _fields.Rows.Add(field.Key, field.Section, values.TryGetValue(field.Key, out var value) ? value : field.DefaultValue);
                }
                _fields.Visible = true;
                _text.Visible = false;
                _previewButton.Enabled = true;
            }
            else
            {
                _description.Text = string.Empty;
                _text.Text = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
                _text.Visible = true;
                _fields.Visible = false;
                _previewButton.Enabled = false;
            }
            // Cleared only on success, so a read error stays in the status label.
            _status.Text = string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or System.Text.Json.JsonException or System.Xml.XmlException)
        {
            ShowError("Could not read " + path + ": " + ex.Message);
        }
    }

    private Dictionary<string, string> FieldValues()
    {
        // Keys are compared ignoring case. If two rows share a key, the later row's value wins.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataGridViewRow row in _fields.Rows)
        {
            values[(string)row.Cells[0].Value] = Convert.ToString(row.Cells[2].Value) ?? string.Empty;
        }
        return values;
    }

    private void Preview()
    {
        if (Selected?.Template is not { } template) return;
        try
        {
            // Commits a cell still in edit mode, so the value being typed is included.
            _fields.EndEdit();
            var preview = _host.ConfigTemplates.PreviewValues(_server, template, FieldValues());
            // Only changed lines are shown, not the whole file.
            _preview.Text = string.Join(Environment.NewLine, preview.ChangedLines);
            _status.ForeColor = UiTheme.Text;
            _status.Text = preview.HasChanges ? "Changes are shown below; Save writes them." : "No changes.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or FormatException)
        {
            ShowError("Preview failed: " + ex.Message);
        }
    }

    private void Save()
    {
        var entry = Selected;
        if (entry == null) return;
        var path = SelectedPath(entry);
        try
        {
            if (entry.Template is { } template)
            {
                // Commits an in-progress cell edit so it is written too.
                _fields.EndEdit();
                _host.ConfigTemplates.SaveValues(_server, template, FieldValues());
            }
            else
            {
                // Creates any missing parent folders, so a listed file can be created on first
                // save.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, _text.Text);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or FormatException or System.Xml.XmlException)
        {
            ShowError("Could not save " + path + ": " + ex.Message);
            // Returns before logging the event and reloading, so a failed save leaves the edited
            // values on screen.
            return;
        }

        _host.Events.Add(_server.Id, "Config", "Saved " + entry + " for " + _server.Name + ": " + path, "Info");
        // Reloads so the view shows the file as written, and clears any previous error.
        LoadSelected();
        // Set after LoadSelected because that call clears the status text.
        _status.ForeColor = UiTheme.Success;
        _status.Text = "Saved. Restart the server for the changes to take effect.";
    }

    private void ShowError(string message)
    {
        _status.ForeColor = UiTheme.Danger;
        _status.Text = message;
    }
}

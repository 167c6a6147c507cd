/*
 * Windows Forms dialog that lists the server template presets from ServerTemplateService, previews
 * the selected one, and either creates a new server from it or applies it to a server already held
 * in the host's repository. The constructor builds the controls, then fills the template list and
 * the existing-server combo. Selecting a row drives the name and path fields and the preview text,
 * and each button reads the current choice back through the preset kept in the list row's Tag. The
 * delete button's enabled state follows the selection. Service calls are awaited in async click
 * handlers that report every outcome through message boxes.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

public sealed class ServerTemplatesForm : Form
{
    private readonly AppHost _host;
    private readonly ServerTemplateService _templates;
    private readonly ListView _templateList = new();
    private readonly RichTextBox _previewBox = new();
    private readonly TextBox _serverNameBox = new();
    private readonly TextBox _installPathBox = new();
    private readonly ComboBox _existingServerBox = new();
    private readonly CheckBox _overwriteExistingBox = new();
    /// <summary>
    /// Nullable because it is created in InitializeComponent rather than by a field initializer, so
    /// every use checks for null first.
    /// </summary>
    private Button? _deleteTemplateButton;

    public ServerTemplatesForm(AppHost host)
    {
        _host = host;
        // Each form builds its own service over the shared host.
        _templates = new ServerTemplateService(host);

        Text = "Server Templates / Presets";
        MinimumSize = new Size(1100, 720);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = UiTheme.Background;
        ForeColor = UiTheme.Text;
        Font = UiTheme.BodyFont;

        // Controls and their event handlers must exist before loading, because selecting the first
        // template in LoadTemplates raises SelectedIndexChanged and fills the fields and preview.
        InitializeComponent();
        LoadTemplates();
        LoadExistingServers();
    }

    /// <summary>
    /// Lays out four rows: an auto-sized header, the list/editor splitter at 55%, the read-only
    /// preview at 45%, and an auto-sized button row.
    /// </summary>
    private void InitializeComponent()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(12),
            BackColor = UiTheme.Background
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var title = new Label
        {
            Text = "Server Templates / Presets",
            ForeColor = UiTheme.Text,
            Font = UiTheme.HeaderFont,
            AutoSize = true,
            Padding = new Padding(0, 0, 0, 8)
        };

        var subtitle = new Label
        {
            Text = "Templates are user-managed. No templates are included by default.",
            ForeColor = UiTheme.MutedText,
            AutoSize = true,
            Padding = new Padding(0, 0, 0, 12)
        };

        var header = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = UiTheme.Background
        };
        header.Controls.Add(title);
        header.Controls.Add(subtitle);

        var splitter = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            SplitterDistance = 530,
            BackColor = UiTheme.Background
        };
        // The distance set above is clamped to the container's initial 150-pixel width; set it
        // again once the form has its size.
        Load += (_, _) => splitter.SplitterDistance = 530;

        BuildTemplateList(splitter.Panel1);
        BuildEditorPanel(splitter.Panel2);

        _previewBox.Dock = DockStyle.Fill;
        _previewBox.ReadOnly = true;
        _previewBox.BackColor = Color.FromArgb(20, 24, 33);
        _previewBox.ForeColor = UiTheme.Text;
        _previewBox.Font = new Font("Consolas", 10);
        _previewBox.WordWrap = false;

        var buttonRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            BackColor = UiTheme.Background,
            Padding = new Padding(0, 8, 0, 0)
        };
        buttonRow.Controls.Add(CreateButton("Create New Server", CreateNewServer_Click, primary: true));
        buttonRow.Controls.Add(CreateButton("Apply To Existing Server", ApplyToExistingServer_Click));
        buttonRow.Controls.Add(CreateButton("Browse Install Path", BrowseInstallPath_Click));
        _deleteTemplateButton = CreateButton("Delete Template", DeleteTemplate_Click);
        _deleteTemplateButton.Enabled = false;
        buttonRow.Controls.Add(_deleteTemplateButton);
        buttonRow.Controls.Add(CreateButton("Refresh", (_, _) =>
        {
            LoadTemplates();
            LoadExistingServers();
        }));

        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(splitter, 0, 1);
        layout.Controls.Add(_previewBox, 0, 2);
        layout.Controls.Add(buttonRow, 0, 3);

        Controls.Add(layout);
    }

    /// <summary>
    /// The list shows one row per preset, and each row's Tag holds the preset object that
    /// GetSelectedTemplate later reads back.
    /// </summary>
    private void BuildTemplateList(Control parent)
    {
        _templateList.Dock = DockStyle.Fill;
        _templateList.View = View.Details;
        _templateList.FullRowSelect = true;
        _templateList.GridLines = true;
        // Keeps the chosen row highlighted while focus is in the editor fields or on a button.
        _templateList.HideSelection = false;
        _templateList.BackColor = UiTheme.Panel;
        _templateList.ForeColor = UiTheme.Text;
        _templateList.SelectedIndexChanged += TemplateList_SelectedIndexChanged;

        _templateList.Columns.Add("Template", 220);
        _templateList.Columns.Add("Game", 110);
        _templateList.Columns.Add("Ports", 360);
        _templateList.Columns.Add("Description", 460);

        parent.Controls.Add(_templateList);
    }

    /// <summary>
    /// Builds the right-hand editor: a two-column grid of labelled inputs above a tip label that
    /// takes the remaining height.
    /// </summary>
    private void BuildEditorPanel(Control parent)
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = UiTheme.Panel,
            Padding = new Padding(12)
        };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 5,
            AutoSize = true,
            BackColor = UiTheme.Panel
        };
        // Labels get a fixed 150-pixel column and editors take the rest of the width.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _serverNameBox.Width = 300;
        _installPathBox.Width = 380;
        UiTheme.StyleTextBox(_serverNameBox);
        UiTheme.StyleTextBox(_installPathBox);

        _existingServerBox.Width = 320;
        // DropDownList blocks typed text, so SelectedItem can only be a ServerOption or null.
        _existingServerBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _existingServerBox.BackColor = UiTheme.Panel;
        _existingServerBox.ForeColor = UiTheme.Text;

        _overwriteExistingBox.Text = "Overwrite existing ports, launch args, and settings";
        _overwriteExistingBox.Checked = false;
        _overwriteExistingBox.AutoSize = true;
        _overwriteExistingBox.ForeColor = UiTheme.Text;
        _overwriteExistingBox.BackColor = UiTheme.Panel;

        AddFieldRow(grid, 0, "Server Name", _serverNameBox);
        AddFieldRow(grid, 1, "Install Path", _installPathBox);
        AddFieldRow(grid, 2, "Existing Server", _existingServerBox);
        AddFieldRow(grid, 3, "Overwrite", _overwriteExistingBox);

        var helpLabel = new Label
        {
            Text = "Tip: Use Create New Server for new records. Use Apply To Existing Server to fix or standardize an existing server.",
            ForeColor = UiTheme.MutedText,
            AutoSize = true,
            Padding = new Padding(0, 12, 0, 0)
        };

        panel.Controls.Add(grid, 0, 0);
        panel.Controls.Add(helpLabel, 0, 1);

        parent.Controls.Add(panel);
    }

    /// <summary>
    /// Rebuilds the list from the service each time and is also used by Refresh and after a delete.
    /// </summary>
    private void LoadTemplates()
    {
        var templates = _templates.GetTemplates();

        // BeginUpdate and EndUpdate suppress repainting while the rows are replaced.
        _templateList.BeginUpdate();
        _templateList.Items.Clear();

        foreach (var template in templates)
        {
            var item = new ListViewItem(template.Name);
            item.SubItems.Add(template.GameId);
            item.SubItems.Add(template.DisplayPorts);
            item.SubItems.Add(template.Description);
            item.Tag = template;
            _templateList.Items.Add(item);
        }

        _templateList.EndUpdate();

        // Clearing the items leaves nothing selected, so whenever templates exist the first row is
        // selected. This raises SelectedIndexChanged and refreshes the fields and preview.
        if (_templateList.Items.Count > 0 && _templateList.SelectedItems.Count == 0)
        {
            _templateList.Items[0].Selected = true;
        }
        else if (_templateList.Items.Count == 0)
        {
            // With no templates, the fields are cleared before the explanatory text is written, so
            // the text is not wiped by the clear.
            ClearTemplateSelection();
            _previewBox.Text =
                "No server templates are installed." + Environment.NewLine + Environment.NewLine +
                "The built-in templates were removed. Future user-created or imported templates will appear here and can be deleted with the Delete Template button.";
        }

        if (_deleteTemplateButton is not null)
        {
            _deleteTemplateButton.Enabled = _templateList.SelectedItems.Count > 0;
        }
    }

    /// <summary>
    /// Fills the combo sorted by server name. Each reload selects the first entry again, so an
    /// earlier choice is not kept.
    /// </summary>
    private void LoadExistingServers()
    {
        _existingServerBox.Items.Clear();

        foreach (var server in _host.Repository.Servers.OrderBy(server => server.Name))
        {
            _existingServerBox.Items.Add(new ServerOption(server.Id, server.Name));
        }

        if (_existingServerBox.Items.Count > 0)
        {
            _existingServerBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Keeps the delete button, the editor fields and the preview in step with the list selection.
    /// An empty selection clears everything.
    /// </summary>
    private void TemplateList_SelectedIndexChanged(object? sender, EventArgs e)
    {
        var template = GetSelectedTemplate();
        if (_deleteTemplateButton is not null)
        {
            _deleteTemplateButton.Enabled = template is not null;
        }

        if (template is null)
        {
            ClearTemplateSelection();
            return;
        }

        // The server name is always replaced with the preset's default. The install path is filled
        // only when blank, so a path typed in or browsed to survives switching templates.
        _serverNameBox.Text = template.DefaultServerName;

        if (string.IsNullOrWhiteSpace(_installPathBox.Text))
        {
            // Default path: the user's Documents folder, then ElsatiaServers, then the preset's
            // DefaultInstallFolderName.
            _installPathBox.Text = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "ElsatiaServers",
                template.DefaultInstallFolderName);
        }

        RenderPreview(template);
    }

    /// <summary>
    /// Rewrites the whole preview from scratch for one preset: header fields, description, ports,
    /// launch arguments, then settings.
    /// </summary>
    private void RenderPreview(ServerTemplatePreset template)
    {
        _previewBox.Clear();
        AppendPreviewLine("Template: " + template.Name);
        AppendPreviewLine("GameId: " + template.GameId);
        AppendPreviewLine("Default Name: " + template.DefaultServerName);
        AppendPreviewLine("");
        AppendPreviewLine("Description:");
        AppendPreviewLine(template.Description);
        AppendPreviewLine("");
        AppendPreviewLine("Ports:");
        foreach (var port in template.Ports)
        {
            AppendPreviewLine($"  - {port.Name}: {port.Port}");
        }

        AppendPreviewLine("");
        AppendPreviewLine("Launch Arguments:");
        // An empty argument list gets an explicit "none" line. An empty port or settings list
        // shows only its heading.
        if (template.LaunchArguments.Count == 0)
        {
            AppendPreviewLine("  - none");
        }
        else
        {
            foreach (var arg in template.LaunchArguments)
            {
                AppendPreviewLine("  - " + arg);
            }
        }

        AppendPreviewLine("");
        AppendPreviewLine("Settings:");
        // Settings are sorted by key so the preview order does not depend on the dictionary's
        // internal order.
        foreach (var setting in template.Settings.OrderBy(setting => setting.Key))
        {
            AppendPreviewLine("  - " + setting.Key + " = " + setting.Value);
        }
    }

    private void AppendPreviewLine(string text)
    {
        _previewBox.AppendText(text + Environment.NewLine);
    }

    /// <summary>
    /// An async void handler, so every failure after validation is caught here and shown instead of
    /// escaping. The checks run in order: template, then name, then path.
    /// </summary>
    private async void CreateNewServer_Click(object? sender, EventArgs e)
    {
        var template = GetSelectedTemplate();
        if (template is null)
        {
            MessageBox.Show(this, "Select a template first.", "Server Templates", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(_serverNameBox.Text))
        {
            MessageBox.Show(this, "Enter a server name.", "Server Templates", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(_installPathBox.Text))
        {
            MessageBox.Show(this, "Enter an install path.", "Server Templates", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // CreateDirectory does nothing if the folder already exists. If it throws, the error
            // reaches the same catch as a failing service call.
            System.IO.Directory.CreateDirectory(_installPathBox.Text.Trim());
            var server = await _templates.CreateServerFromTemplateAsync(template, _serverNameBox.Text, _installPathBox.Text);

            MessageBox.Show(this, "Created server:\n\n" + server.Name, "Server Created", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reloads the combo so the new server can be picked for Apply straight away.
            LoadExistingServers();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Create Server Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Applies the selected preset to the chosen server, after confirming with the user, either
    /// filling only missing values or overwriting them when the checkbox is ticked.
    /// </summary>
    private async void ApplyToExistingServer_Click(object? sender, EventArgs e)
    {
        var template = GetSelectedTemplate();
        if (template is null)
        {
            MessageBox.Show(this, "Select a template first.", "Server Templates", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (_existingServerBox.SelectedItem is not ServerOption option)
        {
            MessageBox.Show(this, "Select an existing server first.", "Server Templates", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The combo holds only Id and Name, so the live server object is looked up again by Id,
        // ignoring case. If it was removed after the combo was filled, the error below is shown.
        var server = _host.Repository.Servers.FirstOrDefault(existing =>
            existing.Id.Equals(option.Id, StringComparison.OrdinalIgnoreCase));

        if (server is null)
        {
            MessageBox.Show(this, "The selected server could not be found.", "Server Templates", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The question's wording follows the overwrite checkbox, and that same flag is passed to
        // the service below.
        var result = MessageBox.Show(
            this,
            _overwriteExistingBox.Checked
                ? $"Apply '{template.Name}' to '{server.Name}' and overwrite existing matching settings?"
                : $"Apply missing values from '{template.Name}' to '{server.Name}'?",
            "Apply Template",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (result != DialogResult.Yes)
        {
            return;
        }

        try
        {
            var applyResult = await _templates.ApplyTemplateToExistingServerAsync(server, template, _overwriteExistingBox.Checked);
            // Shows at most the first 20 result messages. For example, 35 messages yield a 20-line
            // box.
            MessageBox.Show(this, string.Join(Environment.NewLine, applyResult.Messages.Take(20)), "Template Applied", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Apply Template Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Deletes the selected preset through the service after a Yes/No warning, then reloads the
    /// list.
    /// </summary>
    private async void DeleteTemplate_Click(object? sender, EventArgs e)
    {
        var template = GetSelectedTemplate();
        if (template is null)
        {
            MessageBox.Show(this, "Select a template to delete.", "Delete Template", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var result = MessageBox.Show(
            this,
            "Delete the template '" + template.Name + "'?\n\nThis cannot be undone.",
            "Delete Template",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (result != DialogResult.Yes)
        {
            return;
        }

        try
        {
            var deleted = await _templates.DeleteTemplateAsync(template.Id);
            // False means the service had no preset with this Id. The list is then left as it is.
            if (!deleted)
            {
                MessageBox.Show(this, "The selected template could not be found.", "Delete Template", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Reloading first means the list no longer shows the deleted row and either selects
            // the first remaining preset or shows the empty-list text.
            LoadTemplates();
            MessageBox.Show(this, "Deleted template: " + template.Name, "Template Deleted", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Delete Template Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Resets the name, path and preview, and disables delete. Because the path is cleared too, the
    /// next selection fills in its default path again.
    /// </summary>
    private void ClearTemplateSelection()
    {
        _serverNameBox.Clear();
        _installPathBox.Clear();
        _previewBox.Clear();

        if (_deleteTemplateButton is not null)
        {
            _deleteTemplateButton.Enabled = false;
        }
    }

    /// <summary>
    /// Copies the chosen folder into the path box only when the dialog returns OK. Cancelling
    /// leaves the old text.
    /// </summary>
    private void BrowseInstallPath_Click(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Select or create the server install folder",
            UseDescriptionForTitle = true
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _installPathBox.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Returns the preset stored in the Tag of the first selected row, or null when nothing is
    /// selected or the Tag is not a ServerTemplatePreset.
    /// </summary>
    private ServerTemplatePreset? GetSelectedTemplate()
    {
        if (_templateList.SelectedItems.Count == 0)
        {
            return null;
        }

        return _templateList.SelectedItems[0].Tag as ServerTemplatePreset;
    }

    /// <summary>
    /// Each call adds its own auto-sized row style and places the label in column 0 and the editor
    /// in column 1 of the given row.
    /// </summary>
    private static void AddFieldRow(TableLayoutPanel table, int row, string label, Control editor)
    {
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var labelControl = new Label
        {
            Text = label,
            ForeColor = UiTheme.MutedText,
            AutoSize = true,
            Margin = new Padding(0, 8, 8, 8)
        };
        editor.Margin = new Padding(0, 4, 0, 4);
        table.Controls.Add(labelControl, 0, row);
        table.Controls.Add(editor, 1, row);
    }

    /// <summary>
    /// Builds an auto-sized, 32-pixel-high button wired to the handler, with the primary or
    /// secondary theme style.
    /// </summary>
    private static Button CreateButton(string text, EventHandler onClick, bool primary = false)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            Height = 32,
            Margin = new Padding(4)
        };
        button.Click += onClick;
        if (primary)
        {
            UiTheme.StylePrimaryButton(button);
        }
        else
        {
            UiTheme.StyleSecondaryButton(button);
        }
        return button;
    }

    /// <summary>
    /// Combo entry: ToString supplies the displayed server name, and Id is kept for the repository
    /// lookup in ApplyToExistingServer_Click.
    /// </summary>
    private sealed class ServerOption
    {
        public string Id { get; }
        public string Name { get; }

        public ServerOption(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public override string ToString() => Name;
    }
}

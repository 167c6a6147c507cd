/*
 * Builds a new server record from an existing one. When the form is built, it suggests a free
 * name, then a sibling folder named after that name, then ports shifted by one shared offset. Each
 * suggestion uses the one before it, so they must run in that order. On Create Duplicate,
 * CheckInputs validates and normalizes what the user typed, and the folder is prepared for
 * writing. The source record is then deep-copied through JSON and its identity, paths, ports and
 * per-install state are replaced. The result is exposed through DuplicatedServer, and the dialog
 * closes with OK.
 */
using System.Text.Json;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Makes a new server record from an existing one: its own name, install folder and ports, the
/// rest of the settings copied. No files are copied; the caller saves DuplicatedServer and the user
/// installs it into the new folder.
/// </summary>
public sealed class DuplicateServerForm : ElsatiaForm
{
    /// <summary>
    /// Web defaults are used both to serialize and to deserialize, so property names match on the
    /// way back and the round trip rebuilds the same record.
    /// </summary>
    private static readonly JsonSerializerOptions CopyOptions = new(JsonSerializerDefaults.Web);

    private readonly AppHost _host;
    private readonly ServerInstance _source;
    private readonly TextBox _name = new() { Name = "name", Width = 420 };
    private readonly TextBox _folder = new() { Name = "folder", Width = 420 };
    /// <summary>
    /// Rows are filled only in the constructor, one per source port. Users can edit only the third
    /// column (the new port), since the key and source columns are set read-only.
    /// </summary>
    private readonly DataGridView _ports = new() { Name = "ports", Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly Label _status = new() { Name = "status", AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = UiTheme.Danger };

    public DuplicateServerForm(AppHost host, ServerInstance server)
    {
        _host = host;
        _source = server;
        Text = "Duplicate Server - " + server.Name;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(700, 520);
        MinimumSize = new Size(560, 420);

        var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, Padding = new Padding(12) };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        UiTheme.StyleTextBox(_name);
        UiTheme.StyleTextBox(_folder);
        _name.Dock = DockStyle.Fill;
        _folder.Dock = DockStyle.Fill;
        var browse = new Button { Name = "browse", Text = "Browse..." };
        UiTheme.StyleSecondaryButton(browse);
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { Description = "Choose the new server's install folder", SelectedPath = _folder.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK) _folder.Text = dialog.SelectedPath;
        };
        fields.Controls.Add(new Label { Text = "New name", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        fields.Controls.Add(_name, 1, 0);
        fields.Controls.Add(new Label { Text = "Install folder", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        fields.Controls.Add(_folder, 1, 1);
        fields.Controls.Add(browse, 2, 1);
        fields.Controls.Add(new Label { Text = "Ports (free ones are suggested; edit as needed)", AutoSize = true, ForeColor = UiTheme.MutedText, Padding = new Padding(0, 8, 0, 0) }, 0, 2);
        fields.SetColumnSpan(fields.GetControlFromPosition(0, 2)!, 3);

        UiTheme.StyleGrid(_ports);
        _ports.Columns.Add("Key", "Port");
        // The middle column is headed with the source server's name, so each row reads as key, old
        // port, new port.
        _ports.Columns.Add("Source", server.Name);
        _ports.Columns.Add("Value", "New server");
        _ports.Columns[0].ReadOnly = true;
        _ports.Columns[1].ReadOnly = true;
        var grid = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 12, 0) };
        grid.Controls.Add(_ports);

        var create = new Button { Name = "create", Text = "Create Duplicate" };
        var cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(create);
        UiTheme.StyleSecondaryButton(cancel);
        create.Click += (_, _) => Create();
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // With RightToLeft flow, the first control added sits at the far right. Cancel ends up
        // rightmost, then Create, then the status text to their left.
        bottom.Controls.AddRange([cancel, create, _status]);

        Controls.Add(grid);
        Controls.Add(fields);
        Controls.Add(bottom);
        CancelButton = cancel;

        // The name must be set before SuggestFolder and SuggestPorts run: the folder is named
        // after it and the port scan is given it.
        _name.Text = SuggestName();
        _folder.Text = SuggestFolder(_name.Text);
        foreach (var (key, port) in server.Ports)
        {
            // The new-port cell gets a placeholder 0 here and is overwritten just below, because
            // SuggestPorts reads the source's ports, not the grid.
            _ports.Rows.Add(key, port, 0);
        }
        var suggested = SuggestPorts();
        foreach (DataGridViewRow row in _ports.Rows)
        {
            // SuggestPorts returns every source key, so this lookup finds a value for each row.
            row.Cells[2].Value = suggested[(string)row.Cells[0].Value];
        }
    }

    /// <summary>The new server, set when Create Duplicate succeeds.</summary>
    public ServerInstance? DuplicatedServer { get; private set; }

    /// <summary>
    /// Tries "&lt;source&gt; Copy", then "&lt;source&gt; Copy 2", "&lt;source&gt; Copy 3" and so
    /// on, until no saved server has that name, ignoring case. With "Alpha" and "Alpha Copy"
    /// already saved, it returns "Alpha Copy 2".
    /// </summary>
    private string SuggestName()
    {
        var names = _host.Repository.Servers.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var name = _source.Name + " Copy";
        for (var number = 2; names.Contains(name); number++) name = _source.Name + " Copy " + number;
        return name;
    }

    /// <summary>
    /// A sibling of the source's folder named after the new server, numbered while that folder
    /// exists or belongs to another server.
    /// </summary>
    private string SuggestFolder(string name)
    {
        // The trailing separator is trimmed so GetDirectoryName gives the parent rather than the
        // folder itself. "C:\Servers\Alpha\" becomes "C:\Servers\Alpha", whose parent is
        // "C:\Servers".
        var parent = Path.GetDirectoryName(Path.GetFullPath(_source.InstallPath).TrimEnd(Path.DirectorySeparatorChar));
        // When the source path has no parent, the settings' default servers path is used instead.
        if (string.IsNullOrEmpty(parent)) parent = _host.Settings.DefaultServersPath;
        // Invalid file-name characters and spaces each become '-', so "Alpha Copy 2" gives the
        // folder name "Alpha-Copy-2".
        var baseName = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '-' : c));
        var folder = Path.Combine(parent, baseName);
        // Numbering starts at 2 and adds "-2", "-3" and so on until the folder neither exists on
        // disk nor overlaps any saved server's install path.
        for (var number = 2; Directory.Exists(folder) || _host.Repository.Servers.Any(s => ServerPathSafetyService.PathsOverlap(s.InstallPath, folder)); number++)
        {
            folder = Path.Combine(parent, baseName + "-" + number);
        }
        return folder;
    }

    /// <summary>
    /// Shifts all of the source's ports by the smallest offset that clashes with no saved server
    /// and nothing listening here, so ports the game keeps apart or together stay that way.
    /// </summary>
    private Dictionary<string, int> SuggestPorts()
    {
        // At most 1999 offsets are tried. The shape is kept: source ports 7777 and 27015 become
        // 7778 and 27016 at offset 1, then 7779 and 27017 at offset 2, and so on.
        for (var offset = 1; offset < 2000; offset++)
        {
            // Once any shifted port would pass 65535, every larger offset would too, so the search
            // stops and falls back to the source's own ports.
            if (_source.Ports.Values.Any(p => p + offset > 65535)) break;
            // Ports of 0 or below are kept as they are and are not shifted.
            var candidate = _source.Ports.ToDictionary(p => p.Key, p => p.Value > 0 ? p.Value + offset : p.Value, StringComparer.OrdinalIgnoreCase);
            var scan = _host.PortConflicts.ScanCandidate(null, _name.Text, _source.GameId, candidate);
            // A candidate is accepted when every issue the scan reports has Protocol "Mixed". Any
            // other issue moves on to the next offset.
            if (scan.Issues.All(issue => issue.Protocol == "Mixed"))
            {
                return candidate;
            }
        }
        // The fallback copies the source's ports unchanged, so the user sees clashing values and
        // must edit them before CheckInputs lets Create through.
        return new Dictionary<string, int>(_source.Ports, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any validation failure leaves the form open with the message in the status label and
    /// DuplicatedServer unset. Only a fully built copy is published.
    /// </summary>
    private void Create()
    {
        // The previous message is cleared, so a stale error never stays after a successful retry.
        _status.Text = string.Empty;
        var error = CheckInputs(out var name, out var folder, out var ports);
        if (error != null)
        {
            _status.Text = error;
            return;
        }

        // Runs only after the folder has passed every CheckInputs rule, and before any record is
        // built, so a folder that cannot be written produces no record.
        if (!ServerPathSafetyService.TryPrepareWritableDirectory(folder, out var writeError))
        {
            _status.Text = "The install folder is not writable. " + writeError;
            return;
        }

        // The JSON round trip produces a separate object graph, so the changes below do not reach
        // the source's lists and nested objects. A null result throws instead of publishing a
        // half-built record.
        var copy = JsonSerializer.Deserialize<ServerInstance>(JsonSerializer.Serialize(_source, CopyOptions), CopyOptions)
                   ?? throw new InvalidOperationException("Could not copy the server record.");
        // A new id, in the 32-hex-digit "N" format, keeps the copy from being taken for the source
        // once saved.
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Name = name;
        copy.InstallPath = folder;
        // The copy always starts stopped and never starts on its own, whatever the source was
        // doing.
        copy.Status = ServerStatus.Stopped;
        copy.AutoStart = false;
        copy.CreatedAtUtc = DateTime.UtcNow;
        copy.UpdatedAtUtc = DateTime.UtcNow;
        copy.Notes = _source.Notes;
        copy.Ports = ports;
        // Values that named the old folder name the new one; mod records point at files that were
        // not copied, so the new server starts without them.
        copy.Settings = _source.Settings.ToDictionary(p => p.Key, p => (p.Value ?? string.Empty).Replace(_source.InstallPath, folder), StringComparer.OrdinalIgnoreCase);
        // Set after the path replacement, so the serverName setting always holds the new name even
        // if the source's value contained its install path.
        copy.Settings["serverName"] = name;
        // Launch arguments get the same plain, case-sensitive substitution of the source install
        // path with the new folder as the settings.
        copy.ExtraLaunchArguments = _source.ExtraLaunchArguments.Select(a => a.Replace(_source.InstallPath, folder)).ToList();
        copy.Mods = new List<ServerMod>();
        // Of the port-forwarding settings, only AutoMapOnStart is carried over; every other
        // setting starts at its default.
        copy.PortForwarding = new PortForwardingSettings { AutoMapOnStart = _source.PortForwarding?.AutoMapOnStart == true };
        // The RCON port follows the new port under the RCON key, or 0 when the ports have no such
        // key.
        copy.Rcon.Port = ports.TryGetValue(copy.Rcon.PortKey, out var rconPort) ? rconPort : 0;
        copy.Rcon.Normalize(copy);

        DuplicatedServer = copy;
        // Setting DialogResult before Close lets the caller tell success from Cancel.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Returns the first problem found as a user-facing message, or null when all inputs pass. The
    /// out values are always assigned: the trimmed name, the full folder path, and a map of every
    /// row's port.
    /// </summary>
    private string? CheckInputs(out string name, out string folder, out Dictionary<string, int> ports)
    {
        name = _name.Text.Trim();
        folder = _folder.Text.Trim();
        ports = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (name.Length == 0) return "Enter a name for the new server.";
        // Out parameters cannot be captured in a lambda, so the name is copied to a local first.
        var taken = name;
        if (_host.Repository.Servers.Any(s => string.Equals(s.Name, taken, StringComparison.OrdinalIgnoreCase)))
            return "A server named '" + name + "' already exists.";
        if (folder.Length == 0) return "Choose an install folder for the new server.";
        // The safety check runs on the text as entered; the path is made absolute only after it
        // passes.
        if (!ServerPathSafetyService.IsSafeServerRoot(folder, out var unsafeReason)) return unsafeReason;
        folder = Path.GetFullPath(folder);
        // The servers root itself is refused, since a server there would share the root with every
        // other server.
        if (ServerPathSafetyService.AreSamePath(folder, _host.Settings.DefaultServersPath))
            return "Choose a folder inside the servers root, not the root itself.";
        // A folder that is, holds or sits inside another server's folder would share its files.
        foreach (var other in _host.Repository.Servers)
        {
            if (ServerPathSafetyService.PathsOverlap(folder, other.InstallPath))
                return "The folder overlaps the folder of " + other.Name + " (" + other.InstallPath + "). Choose a folder of its own.";
        }

        foreach (DataGridViewRow row in _ports.Rows)
        {
            var key = (string)row.Cells[0].Value;
            // Every row must hold a whole number from 1 to 65535. A row whose source port was 0
            // keeps its 0 unless the user edits it, so it is rejected here.
            if (!int.TryParse(Convert.ToString(row.Cells[2].Value), out var port) || port is < 1 or > 65535)
                return key + " needs a port number from 1 to 65535.";
            ports[key] = port;
        }
        // Unlike SuggestPorts, only Error-severity issues block Create. Each is shown on its own
        // line, followed by "Try N." when the scan suggests a port.
        var scan = _host.PortConflicts.ScanCandidate(null, name, _source.GameId, ports);
        if (scan.HasErrors)
            return string.Join(Environment.NewLine, scan.Issues.Where(i => i.Severity == PortConflictSeverity.Error).Select(i => i.Message + (i.SuggestedPort is { } s ? " Try " + s + "." : "")));
        return null;
    }
}

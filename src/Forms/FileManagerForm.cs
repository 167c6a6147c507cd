/*
 * Browses a server's install folder one level at a time, keeping the displayed folder as a
 * '/'-separated relative path in _current, where empty means the root. LoadDir is the only code
 * that fills the ListView, and each item's Tag holds its ServerFileEntry, which Selected reads
 * back for the toolbar actions. Every action goes through Run, which first asks the permission
 * callback and then shows any exception as a warning box. Actions that change files call
 * LoadDir(_current) afterwards, so the list shows the result.
 */
using System.Drawing;

using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Integrated file browser for a server's working directory: navigate, open/edit text files, upload,
/// download, rename, delete and create folders. Every operation goes through
/// <see cref="ServerFileManagerService"/>.
/// </summary>
public sealed class FileManagerForm : ObliForm
{
    private readonly ServerInstance _server;
    private readonly ServerFileManagerService _files;
    private readonly Func<AppPermission, bool> _require;
    private readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly Label _pathLabel = new() { AutoSize = true, ForeColor = UiTheme.Text, Padding = new Padding(8, 8, 0, 0) };
    /// <summary>
    /// LoadDir assigns this only after listing succeeds, so a failed navigation leaves the form on
    /// the previous folder.
    /// </summary>
    private string _current = string.Empty;

    public FileManagerForm(AppHost host, ServerInstance server, Func<AppPermission, bool> requirePermission)
    {
        _server = server;
        _require = requirePermission;
        _files = new ServerFileManagerService(host.Events);

        Text = "File Manager - " + server.Name;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(980, 640);
        MinimumSize = new Size(720, 420);

        _list.Columns.Add("Name", 420);
        _list.Columns.Add("Size", 120, HorizontalAlignment.Right);
        _list.Columns.Add("Modified", 180);
        _list.BackColor = UiTheme.Panel; _list.ForeColor = UiTheme.Text;
        // Double-clicking does the same as Open / Edit: it enters a folder or edits a file.
        _list.DoubleClick += (_, _) => OpenSelected();

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(6), BackColor = UiTheme.Background };
        toolbar.Controls.Add(Btn("Up", (_, _) => GoUp()));
        toolbar.Controls.Add(Btn("Open / Edit", (_, _) => OpenSelected()));
        toolbar.Controls.Add(Btn("Upload...", (_, _) => Upload()));
        toolbar.Controls.Add(Btn("Download...", (_, _) => Download()));
        toolbar.Controls.Add(Btn("Rename...", (_, _) => RenameSelected()));
        toolbar.Controls.Add(Btn("New Folder...", (_, _) => NewFolder()));
        toolbar.Controls.Add(Btn("Delete", (_, _) => DeleteSelected()));
        toolbar.Controls.Add(Btn("Refresh", (_, _) => LoadDir(_current)));

        _pathLabel.Dock = DockStyle.Top;
        // Docking runs from the last-added control, so the toolbar takes the top edge, the path
        // label sits below it and the list fills the rest.
        Controls.Add(_list);
        Controls.Add(_pathLabel);
        Controls.Add(toolbar);
        BackColor = UiTheme.Background;

        // The root listing is loaded on Shown, not in the constructor, so an error box from Run
        // appears over the visible form.
        Shown += (_, _) => LoadDir(string.Empty);
    }

    private static Button Btn(string text, EventHandler click)
    {
        var b = new Button { Text = text, AutoSize = true, Height = 28 };
        UiTheme.StyleSecondaryButton(b);
        b.Click += click;
        return b;
    }

    /// <summary>
    /// MultiSelect is off, so at most one item can be selected; this is null when none is selected
    /// or the Tag is not an entry.
    /// </summary>
    private ServerFileEntry? Selected => _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as ServerFileEntry : null;

    /// <summary>
    /// If the callback refuses, the action is skipped without a message from here. An exception
    /// stops the action part-way, and anything already done stays done.
    /// </summary>
    private void Run(AppPermission permission, Action action)
    {
        if (!_require(permission))
        {
            return;
        }

        try
        {
            action();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "File Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void LoadDir(string relative)
    {
        Run(AppPermission.ViewServers, () =>
        {
            // Listing comes before any state change, so if List throws, the old list, label and
            // _current stay unchanged.
            var entries = _files.List(_server, relative);
            _current = relative;
            // With InstallPath C:\srv and relative "plugins/cfg", the label shows
            // C:\srv\plugins\cfg; at the root it ends in a trailing backslash.
            _pathLabel.Text = _server.InstallPath + "\\" + relative.Replace('/', '\\');
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var entry in entries)
            {
                // Brackets mark folders in the display only, and actions use the Tag's
                // RelativePath rather than this text.
                var item = new ListViewItem(entry.IsDirectory ? "[" + entry.Name + "]" : entry.Name) { Tag = entry };
                item.SubItems.Add(entry.IsDirectory ? "" : FormatSize(entry.Size));
                item.SubItems.Add(entry.ModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                _list.Items.Add(item);
            }

            _list.EndUpdate();
        });
    }

    /// <summary>
    /// Units are binary with one decimal: 1023 gives "1023 B", 1536 gives "1.5 KB" and 1048576
    /// gives "1.0 MB".
    /// </summary>
    private static string FormatSize(long b) =>
        b >= 1024 * 1024 ? $"{b / 1048576.0:0.0} MB" :
        b >= 1024 ? $"{b / 1024.0:0.0} KB" : $"{b} B";

    private void GoUp()
    {
        if (string.IsNullOrEmpty(_current))
        {
            return;
        }

        // Drops the last segment: "a/b/c" becomes "a/b", and "a" has no slash, so it goes back to
        // the root.
        var idx = _current.LastIndexOf('/');
        LoadDir(idx < 0 ? string.Empty : _current[..idx]);
    }

    private void OpenSelected()
    {
        var entry = Selected;
        if (entry is null)
        {
            return;
        }

        if (entry.IsDirectory)
        {
            LoadDir(entry.RelativePath);
            return;
        }

        // Open in the integrated editor.
        Run(AppPermission.ViewServers, () =>
        {
            // Reading needs ViewServers, but Save checks EditServer again when clicked, so a user
            // who can only view can open a file but not write it.
            var text = _files.ReadText(_server, entry.RelativePath);
            using var editor = new Form { Text = "Edit - " + entry.RelativePath, Size = new Size(900, 640), StartPosition = FormStartPosition.CenterParent };
            var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, AcceptsTab = true, Font = new Font("Consolas", 10), Text = text };
            var save = new Button { Text = "Save", Dock = DockStyle.Bottom, Height = 34 };
            UiTheme.StylePrimaryButton(save);
            save.Click += (_, _) =>
            {
                Run(AppPermission.EditServer, () =>
                {
                    _files.WriteText(_server, entry.RelativePath, box.Text);
                    // The editor closes only after WriteText succeeds; if it fails, Run shows the
                    // error and the editor stays open with the edits intact.
                    editor.DialogResult = DialogResult.OK;
                });
            };
            editor.Controls.Add(box);
            editor.Controls.Add(save);
            // Only a successful save returns OK, and then the list is reloaded so the size and
            // modified columns update; closing the window skips the reload.
            if (editor.ShowDialog(this) == DialogResult.OK)
            {
                LoadDir(_current);
            }
        });
    }

    private void Upload()
    {
        Run(AppPermission.EditServer, () =>
        {
            using var dlg = new OpenFileDialog { Title = "Import files into server folder", Multiselect = true };
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            foreach (var f in dlg.FileNames)
            {
                // Files are imported into the current folder one by one; if one fails, earlier
                // files stay imported and the reload below is skipped.
                _files.ImportFile(_server, f, _current);
            }

            LoadDir(_current);
        });
    }

    private void Download()
    {
        var entry = Selected;
        // Download works only for files, and a selected folder is ignored silently.
        if (entry is null || entry.IsDirectory)
        {
            return;
        }

        Run(AppPermission.ViewServers, () =>
        {
            // The dialog suggests the entry's own name, and ExportFile receives the full local
            // path the user picks.
            using var dlg = new SaveFileDialog { FileName = entry.Name, Title = "Export file" };
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                _files.ExportFile(_server, entry.RelativePath, dlg.FileName);
            }
        });
    }

    private void RenameSelected()
    {
        var entry = Selected;
        if (entry is null)
        {
            return;
        }

        // The name is asked for before the EditServer check, so a user without that permission is
        // refused only after typing it.
        var name = Prompt("Rename", "New name:", entry.Name);
        // Cancel returns null, and a blank or unchanged name also ends the rename without calling
        // the service.
        if (string.IsNullOrWhiteSpace(name) || name == entry.Name)
        {
            return;
        }

        Run(AppPermission.EditServer, () =>
        {
            _files.Rename(_server, entry.RelativePath, name);
            LoadDir(_current);
        });
    }

    private void NewFolder()
    {
        var name = Prompt("New Folder", "Folder name:", "");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        Run(AppPermission.EditServer, () =>
        {
            // The new folder is created inside the folder currently shown.
            _files.CreateFolder(_server, _current, name);
            LoadDir(_current);
        });
    }

    private void DeleteSelected()
    {
        var entry = Selected;
        if (entry is null)
        {
            return;
        }

        var what = entry.IsDirectory ? "the folder '" + entry.RelativePath + "' and EVERYTHING inside it" : "the file '" + entry.RelativePath + "'";
        // Button2 makes No the default, so pressing Enter does not delete; the text names the
        // relative path and warns about folder contents.
        if (MessageBox.Show(this, "Permanently delete " + what + "?\n\nThis cannot be undone.", "Confirm Delete",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        Run(AppPermission.EditServer, () =>
        {
            _files.Delete(_server, entry.RelativePath);
            LoadDir(_current);
        });
    }

    private string? Prompt(string title, string label, string value)
    {
        using var dlg = new Form { Text = title, Size = new Size(420, 150), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var lbl = new Label { Text = label, Left = 12, Top = 12, AutoSize = true };
        var txt = new TextBox { Left = 12, Top = 34, Width = 380, Text = value };
        var ok = new Button { Text = "OK", Left = 236, Top = 68, Width = 75, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 317, Top = 68, Width = 75, DialogResult = DialogResult.Cancel };
        dlg.Controls.AddRange(new Control[] { lbl, txt, ok, cancel });
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        // The text is trimmed on OK, so "  logs " becomes "logs"; Cancel, Esc or closing the
        // dialog returns null.
        return dlg.ShowDialog(this) == DialogResult.OK ? txt.Text.Trim() : null;
    }
}

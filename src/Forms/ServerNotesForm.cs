/*
 * Loads one server's notes into a multiline box with line endings unified for display. Save trims
 * the text, writes it to the server object, stamps UpdatedAtUtc and closes with OK, while Cancel
 * leaves the server untouched.
 */
using ValnoVik.Models;

namespace ValnoVik.Forms;

/// <summary>
/// Edits one server's notes in place: OK writes the text to the server object the caller passed,
/// which the caller then saves.
/// </summary>
public sealed class ServerNotesForm : ElsatiaForm
{
    private readonly ServerInstance _server;
    /// <summary>
    /// AcceptsReturn and AcceptsTab make Enter and Tab type into the notes instead of pressing a
    /// button or moving focus.
    /// </summary>
    private readonly TextBox _notes = new() { Name = "notes", Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, AcceptsTab = true, ScrollBars = ScrollBars.Vertical, WordWrap = true };

    public ServerNotesForm(ServerInstance server)
    {
        _server = server;
        Text = "Server Notes - " + server.Name;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(620, 460);
        MinimumSize = new Size(420, 300);

        var title = new Label { Text = "Notes for " + server.Name, AutoSize = true, Font = UiTheme.HeaderFont, Dock = DockStyle.Top, Padding = new Padding(12, 12, 12, 6) };
        UiTheme.StyleTextBox(_notes);
        // CRLF is first collapsed to LF and then every LF is expanded to the platform newline, so
        // mixed text such as "a\r\nb\nc" shows as three lines without doubled breaks.
        _notes.Text = (server.Notes ?? string.Empty).Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        var editor = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 12, 0) };
        editor.Controls.Add(_notes);

        var save = new Button { Name = "save", Text = "Save" };
        var cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(save);
        UiTheme.StyleSecondaryButton(cancel);
        save.Click += (_, _) =>
        {
            // Blank notes are stored as none, so an emptied box clears them.
            var text = _notes.Text.Trim();
            _server.Notes = text.Length == 0 ? null : text;
            // The timestamp changes only on save, never on cancel.
            _server.UpdatedAtUtc = DateTime.UtcNow;
            DialogResult = DialogResult.OK;
            Close();
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // RightToLeft flow puts the first control, Cancel, at the right edge and Save to its left.
        buttons.Controls.AddRange([cancel, save]);

        // Docking is laid out from the last added control to the first, so the buttons take the
        // bottom, the title takes the top and the Fill editor receives the space left between
        // them.
        Controls.Add(editor);
        Controls.Add(title);
        Controls.Add(buttons);
        CancelButton = cancel;
    }
}

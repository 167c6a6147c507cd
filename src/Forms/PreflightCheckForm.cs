/*
 * Presents a finished preflight result for one server in a read-only dialog: a coloured summary
 * line and a grid with one row per check, failures first. Each failed or warned check gets a fix
 * hint looked up by the check's name, while passed checks get none.
 */
using ValnoVik.Models;

namespace ValnoVik.Forms;

/// <summary>
/// Shows a preflight result: the summary, and each check with its status, message and what to do
/// about a failure or warning. Read-only; the caller refuses the start itself.
/// </summary>
public sealed class PreflightCheckForm : ElsatiaForm
{
    public PreflightCheckForm(PreflightCheckResult result)
    {
        Text = "Preflight Checks - " + result.ServerName;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 480);
        MinimumSize = new Size(640, 320);

        // The summary colour follows the outcome. It is red when the server cannot start, amber
        // when it can start but some check warned, and green otherwise.
        var title = new Label
        {
            Name = "summary",
            Text = result.Summary,
            AutoSize = true,
            Dock = DockStyle.Top,
            Font = UiTheme.HeaderFont,
            ForeColor = result.CanStart ? (result.WarningCount > 0 ? UiTheme.Warning : UiTheme.Success) : UiTheme.Danger,
            Padding = new Padding(12, 12, 12, 8)
        };

        var grid = new DataGridView
        {
            Name = "checks",
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells
        };
        UiTheme.StyleGrid(grid);
        // Wrapping together with AllCells row sizing lets long messages and fixes grow the row
        // height instead of being cut off.
        grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        grid.Columns.Add("Status", "Status");
        grid.Columns.Add("Check", "Check");
        grid.Columns.Add("Message", "Result");
        grid.Columns.Add("Fix", "How to fix");
        // Fill weights set each column's share of the width. With 12, 22, 66 and 60 out of 160,
        // the status column gets 7.5% and the result column about 41%.
        grid.Columns[0].FillWeight = 12;
        grid.Columns[1].FillWeight = 22;
        grid.Columns[2].FillWeight = 66;
        grid.Columns[3].FillWeight = 60;

        // Blocking checks first, then warnings, then passes; the service's order is kept within
        // each group.
        foreach (var item in result.Items.OrderBy(i => i.Status == PreflightCheckStatus.Fail ? 0 : i.Status == PreflightCheckStatus.Warning ? 1 : 2))
        {
            // Rows.Add returns the new row's index, which is used to reach the row and colour its
            // status cell. Only non-passing checks ask FixFor for a hint, and a check name it does
            // not list gets an empty one.
            var row = grid.Rows[grid.Rows.Add(item.DisplayStatus, item.Name, item.Message, item.Status == PreflightCheckStatus.Pass ? "" : FixFor(item))];
            row.Cells[0].Style.ForeColor = item.Status switch
            {
                PreflightCheckStatus.Fail => UiTheme.Danger,
                PreflightCheckStatus.Warning => UiTheme.Warning,
                _ => UiTheme.Success
            };
        }

        var close = new Button { Name = "close", Text = "Close", DialogResult = DialogResult.OK };
        UiTheme.StyleSecondaryButton(close);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        buttons.Controls.Add(close);

        Controls.Add(grid);
        Controls.Add(title);
        Controls.Add(buttons);
        // Close is both accept and cancel button, so Enter and Escape each dismiss the dialog with
        // an OK result.
        AcceptButton = close;
        CancelButton = close;
    }

    /// <summary>
    /// The fix for each check the preflight service runs, by its name.
    /// </summary>
    private static string FixFor(PreflightCheckItem item) => item.Name switch
    {
        "Game Profile" => "Open Game Profiles and reload or import the profile for this game, or edit the server to pick an installed profile.",
        "Install Path" => "Run Install / Update to create and fill the folder, or edit the server to point at its install folder.",
        "Server Runtime" => "Run Install / Update (or Fix Server) to lay down the server files; for Java servers install Java and set JAVA_HOME.",
        "Minecraft Server JAR" => "Run Install / Update to download server.jar.",
        "Minecraft EULA" => "Read the Minecraft EULA, then set eula=true in eula.txt with the Config Editor.",
        "Java Version" => "Install the Java version the server needs and point JAVA_HOME at it.",
        "Write Access" => "Give this user write rights to the install folder, or move the server to a folder outside protected locations.",
        "Disk Space" => "Free space on the drive, or move the server to a drive with more room.",
        "Ports" => "Stop the program holding the port, or give this server another port (Duplicate Server or Add Server pick free ones).",
        "Already Running" => "Stop the running server first, or use Restart.",
        "Launch Arguments" => "Optional: add extra launch arguments to the server when the game needs them.",
        _ => ""
    };
}

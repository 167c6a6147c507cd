/*
 * Presents a list of repair actions for one server, pre-checking the recommended ones and printing
 * each description in a read-only details box. When the user runs the checked actions, they
 * execute one at a time through the host's repair service, and each result and detail line is
 * appended to the same box. A running flag blocks the window from closing until every selected
 * action has finished. Positions in the checked list map one-to-one onto the supplied actions
 * list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

public sealed class ServerRepairForm : Form
{
    private readonly AppHost _host;
    private readonly ServerInstance _server;
    /// <summary>
    /// Item i of `_actionsList` is built from `_actions[i]`, and `RunButton_Click` relies on that
    /// to map checked indices back to actions.
    /// </summary>
    private readonly IReadOnlyList<ServerRepairAction> _actions;
    /// <summary>
    /// Set only while `RunButton_Click` is executing actions; `RepairForm_FormClosing` reads it to
    /// refuse closing.
    /// </summary>
    private bool _isRunningRepairs;

    public ServerRepairForm(AppHost host, ServerInstance server, IReadOnlyList<ServerRepairAction> actions)
    {
        _host = host;
        _server = server;
        _actions = actions;
        Text = "Fix Server - " + _server.Name;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new System.Drawing.Size(720, 520);
        Size = new System.Drawing.Size(760, 560);
        BackColor = UiTheme.Background;
        ForeColor = UiTheme.Text;
        Font = UiTheme.BodyFont;
        InitializeComponent();
        FormClosing += RepairForm_FormClosing;
        LoadActions();
    }

    private readonly CheckedListBox _actionsList = new CheckedListBox();
    private readonly TextBox _detailsBox = new TextBox();
    private readonly Button _runButton = new Button();
    private readonly Button _closeButton = new Button();

    private void InitializeComponent()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(16),
            BackColor = UiTheme.Background
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var label = new Label
        {
            Text = "Recommended repairs for " + _server.Name,
            AutoSize = true,
            Font = UiTheme.HeaderFont,
            ForeColor = UiTheme.Text,
            Padding = new Padding(0, 0, 0, 10)
        };

        _actionsList.Dock = DockStyle.Fill;
        _actionsList.CheckOnClick = true;
        _actionsList.BackColor = UiTheme.PanelAlt;
        _actionsList.ForeColor = UiTheme.Text;
        _detailsBox.Dock = DockStyle.Fill;
        _detailsBox.Multiline = true;
        _detailsBox.ReadOnly = true;
        _detailsBox.ScrollBars = ScrollBars.Vertical;
        UiTheme.StyleTextBox(_detailsBox);

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            BackColor = UiTheme.Background,
            Padding = new Padding(0, 12, 0, 0)
        };

        _runButton.Text = "Run Selected Fixes";
        _runButton.AutoSize = true;
        _runButton.Click += RunButton_Click;
        UiTheme.StylePrimaryButton(_runButton);

        _closeButton.Text = "Close";
        _closeButton.AutoSize = true;
        _closeButton.Click += (_, _) =>
        {
            DialogResult = DialogResult.OK;
            Close();
        };
        UiTheme.StyleSecondaryButton(_closeButton);

        buttonPanel.Controls.Add(_closeButton);
        buttonPanel.Controls.Add(_runButton);

        layout.Controls.Add(label, 0, 0);
        layout.Controls.Add(_actionsList, 0, 1);
        layout.Controls.Add(_detailsBox, 0, 2);
        layout.Controls.Add(buttonPanel, 0, 3);

        Controls.Add(layout);
    }

    /// <summary>
    /// Any close attempt during a run, whether from the Close button or the title bar, shows a
    /// warning and is cancelled.
    /// </summary>
    private void RepairForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (!_isRunningRepairs)
        {
            return;
        }

        MessageBox.Show(this, "Repair actions are still running. Please wait for them to finish before closing this window.", "Repair Running", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        e.Cancel = true;
    }

    /// <summary>
    /// Can be called from any thread; off the UI thread it re-queues itself through `BeginInvoke`
    /// and returns. An `ObjectDisposedException` raised if the box is torn down between the check
    /// and the call is ignored.
    /// </summary>
    private void AppendRepairDetails(string text)
    {
        if (IsDisposed || Disposing || _detailsBox.IsDisposed)
        {
            return;
        }

        if (_detailsBox.InvokeRequired)
        {
            try
            {
                _detailsBox.BeginInvoke(new Action(() => AppendRepairDetails(text)));
            }
            catch (ObjectDisposedException)
            {
            }

            return;
        }

        _detailsBox.AppendText(text);
    }

    private void LoadActions()
    {
        // Clearing first keeps list positions aligned with `_actions` indices; a recommended
        // action starts checked.
        _actionsList.Items.Clear();
        _detailsBox.Clear();
        foreach (var action in _actions)
        {
            _actionsList.Items.Add(action.DisplayName + " - " + action.Description, action.IsRecommended);
            _detailsBox.AppendText(action.DisplayName + Environment.NewLine + "Recommended: " + action.IsRecommended + Environment.NewLine + action.Description + Environment.NewLine + Environment.NewLine);
        }
    }

    /// <summary>
    /// An `async void` click handler; after each `await` it resumes on the UI thread, so the
    /// appends usually write directly.
    /// </summary>
    private async void RunButton_Click(object? sender, EventArgs e)
    {
        if (_actionsList.CheckedIndices.Count == 0)
        {
            MessageBox.Show(this, "Select at least one repair action.", "Fix Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var selected = new List<ServerRepairAction>();
        // Collects the checked actions before the confirmation prompt, in list order.
        foreach (int index in _actionsList.CheckedIndices)
        {
            selected.Add(_actions[index]);
        }

        var confirm = MessageBox.Show(this, "Run the selected repair actions now?", "Confirm Repair", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        // Disabling the button prevents a second concurrent run while the first is awaited.
        _isRunningRepairs = true;
        _runButton.Enabled = false;
        UseWaitCursor = true;

        try
        {
            AppendRepairDetails("Running repairs..." + Environment.NewLine + Environment.NewLine);
            // Actions run strictly in sequence; an exception from one is logged as FAILED and the
            // loop moves on to the next.
            foreach (var action in selected)
            {
                AppendRepairDetails("> " + action.DisplayName + Environment.NewLine);
                try
                {
                    var result = await _host.Repairs.RunAsync(_server, action.Type);
                    AppendRepairDetails((result.Success ? "OK" : "FAILED") + ": " + result.Message + Environment.NewLine);
                    foreach (var line in result.Details)
                    {
                        AppendRepairDetails("  - " + line + Environment.NewLine);
                    }
                }
                catch (Exception ex)
                {
                    AppendRepairDetails("FAILED: " + ex.Message + Environment.NewLine);
                }

                AppendRepairDetails(Environment.NewLine);
            }

            // "Completed" is shown whether or not individual actions reported failure.
            if (!IsDisposed && !Disposing)
            {
                MessageBox.Show(this, "Repair actions completed.", "Fix Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        finally
        {
            // Reset in `finally` so the form can close again and the button is re-enabled even if
            // an append throws.
            _isRunningRepairs = false;
            if (!IsDisposed && !Disposing)
            {
                UseWaitCursor = false;
                if (!_runButton.IsDisposed)
                {
                    _runButton.Enabled = true;
                }
            }
        }
    }
}

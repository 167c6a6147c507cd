/*
 * Shows one source's console output in a resizable window: a title label, a row of buttons and a
 * read-only monospaced text box. SetConsoleText replaces the whole text and AppendLine adds one
 * line. When called from another thread, both queue themselves onto the UI thread through
 * QueueUiUpdate. Both check CanUpdateConsole before and after that hop, so calls that arrive
 * during or after disposal are dropped. The Refresh button only raises RefreshRequested; the form
 * never refills its own text.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

public sealed class ActivityConsoleForm : Form
{
    private readonly Label _sourceLabel = new();
    private readonly TextBox _consoleTextBox = new();

    public event EventHandler? RefreshRequested;

    public ActivityConsoleForm()
    {
        Text = "ValnoVik Console";
        MinimumSize = new Size(640, 420);
        Size = new Size(900, 600);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = UiTheme.Background;
        ForeColor = UiTheme.Text;
        Font = UiTheme.BodyFont;

        InitializeComponent();
    }

    public void SetConsoleText(string sourceName, string text)
    {
        // This is checked here and again after marshalling, because the form can be disposed
        // between queuing the call and running it on the UI thread.
        if (!CanUpdateConsole())
        {
            return;
        }

        if (InvokeRequired)
        {
            QueueUiUpdate(() => SetConsoleText(sourceName, text));
            return;
        }

        if (!CanUpdateConsole())
        {
            return;
        }

        // A null, empty or whitespace-only source name falls back to the generic title.
        _sourceLabel.Text = string.IsNullOrWhiteSpace(sourceName)
            ? "Activity Console"
            : $"Console: {sourceName}";

        _consoleTextBox.Text = text ?? string.Empty;
        // Moving the caret to the end and then scrolling keeps the newest output in view.
        _consoleTextBox.SelectionStart = _consoleTextBox.TextLength;
        _consoleTextBox.ScrollToCaret();
    }

    public void AppendLine(string line)
    {
        if (!CanUpdateConsole())
        {
            return;
        }

        if (InvokeRequired)
        {
            QueueUiUpdate(() => AppendLine(line));
            return;
        }

        if (!CanUpdateConsole())
        {
            return;
        }

        // Past 200,000 characters the whole history is cleared, not trimmed from the front. For
        // example, at 200,001 characters the box restarts with the marker line followed by the new
        // line.
        if (_consoleTextBox.TextLength > 200_000)
        {
            _consoleTextBox.Clear();
            _consoleTextBox.AppendText("Console history was trimmed." + Environment.NewLine);
        }

        _consoleTextBox.AppendText((line ?? string.Empty) + Environment.NewLine);
        _consoleTextBox.SelectionStart = _consoleTextBox.TextLength;
        _consoleTextBox.ScrollToCaret();
    }

    private bool CanUpdateConsole()
    {
        return !IsDisposed && !Disposing && !_consoleTextBox.IsDisposed && !_consoleTextBox.Disposing;
    }

    private void QueueUiUpdate(Action action)
    {
        // Without a window handle BeginInvoke cannot post, so the update is silently dropped; the
        // catches cover the form closing between this check and the call.
        if (!IsHandleCreated || IsDisposed || Disposing)
        {
            return;
        }

        try
        {
            BeginInvoke(action);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void InitializeComponent()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = UiTheme.Background,
            Padding = new Padding(10)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        _sourceLabel.Text = "Activity Console";
        _sourceLabel.AutoSize = true;
        _sourceLabel.ForeColor = UiTheme.Text;
        _sourceLabel.Font = UiTheme.HeaderFont;
        _sourceLabel.Padding = new Padding(2, 2, 0, 8);

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            BackColor = UiTheme.Background,
            Padding = new Padding(0, 0, 0, 8)
        };

        buttonPanel.Controls.Add(CreateButton("Refresh Selected Server", delegate
        {
            RefreshRequested?.Invoke(this, EventArgs.Empty);
        }));

        buttonPanel.Controls.Add(CreateButton("Copy All", delegate
        {
            CopyAll();
        }));

        buttonPanel.Controls.Add(CreateButton("Clear View", delegate
        {
            _consoleTextBox.Clear();
        }));

        buttonPanel.Controls.Add(CreateButton("Close", delegate
        {
            Close();
        }));

        _consoleTextBox.Dock = DockStyle.Fill;
        _consoleTextBox.Multiline = true;
        _consoleTextBox.ScrollBars = ScrollBars.Both;
        _consoleTextBox.WordWrap = false;
        _consoleTextBox.ReadOnly = true;
        _consoleTextBox.Font = new Font("Consolas", 9F);
        UiTheme.StyleTextBox(_consoleTextBox);

        layout.Controls.Add(_sourceLabel, 0, 0);
        layout.Controls.Add(buttonPanel, 0, 1);
        layout.Controls.Add(_consoleTextBox, 0, 2);

        Controls.Add(layout);
    }

    private void CopyAll()
    {
        // Returning early avoids passing an empty string to Clipboard.SetText, which rejects empty
        // text.
        if (string.IsNullOrEmpty(_consoleTextBox.Text))
        {
            return;
        }

        try
        {
            Clipboard.SetText(_consoleTextBox.Text);
        }
        catch (Exception exception)
        {
            // Clipboard failures are reported to the user as a warning instead of being thrown
            // from the click handler.
            MessageBox.Show(
                this,
                "The console text could not be copied.\n\n" + exception.Message,
                "Copy Console",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    private static Button CreateButton(string text, EventHandler click)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            Height = 32,
            Margin = new Padding(4)
        };

        button.Click += click;
        UiTheme.StyleSecondaryButton(button);
        return button;
    }
}

/*
 * Lists every repository server with its status and current operation, and below it the event
 * lines returned by ReadTail(300). Both views are rebuilt from scratch by LoadActivity. That runs
 * every 5 seconds on a timer, on the Refresh button, and whenever the host's event log raises
 * EventAdded. The event can fire on another thread, so the handler marshals onto the UI thread.
 * OnFormClosed stops the timer and unsubscribes; otherwise the host's event would keep calling
 * into the closed form.
 */
namespace ValnoVik.Forms;

public sealed class ActivityForm : Form
{
    private readonly ValnoVik.Services.AppHost _host;
    private readonly System.ComponentModel.BindingList<OperationRow> _operationRows = new();
    private readonly DataGridView _operationsGrid = new();
    private readonly TextBox _eventsTextBox = new();
    private readonly Label _statusLabel = new();
    private readonly System.Windows.Forms.Timer _refreshTimer = new();

    public ActivityForm(ValnoVik.Services.AppHost host)
    {
        _host = host;

        Text = "Activity / Jobs";
        MinimumSize = new Size(900, 620);
        StartPosition = FormStartPosition.CenterParent;

        InitializeComponent();

        // This subscription is removed in OnFormClosed; both must stay paired.
        _host.Events.EventAdded += Events_EventAdded;
        _refreshTimer.Interval = 5000;
        _refreshTimer.Tick += delegate { LoadActivity(); };
        _refreshTimer.Start();

        LoadActivity();
    }

    private void InitializeComponent()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            Padding = new Padding(10)
        };

        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var operationLabel = new Label
        {
            Text = "Current Operations",
            Dock = DockStyle.Fill,
            Font = new Font(Font.FontFamily, 12, FontStyle.Bold),
            AutoSize = true
        };

        _operationsGrid.Dock = DockStyle.Fill;
        _operationsGrid.AutoGenerateColumns = false;
        _operationsGrid.AllowUserToAddRows = false;
        _operationsGrid.AllowUserToDeleteRows = false;
        _operationsGrid.ReadOnly = true;
        _operationsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _operationsGrid.MultiSelect = false;
        _operationsGrid.RowHeadersVisible = false;
        _operationsGrid.DataSource = _operationRows;

        _operationsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = "ServerName",
            HeaderText = "Server",
            Width = 260
        });

        _operationsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = "Status",
            HeaderText = "Status",
            Width = 130
        });

        _operationsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = "Operation",
            HeaderText = "Current Operation",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
        });

        var eventsLabel = new Label
        {
            Text = "Recent Events",
            Dock = DockStyle.Fill,
            Font = new Font(Font.FontFamily, 12, FontStyle.Bold),
            AutoSize = true,
            Padding = new Padding(0, 10, 0, 0)
        };

        _eventsTextBox.Dock = DockStyle.Fill;
        _eventsTextBox.Multiline = true;
        _eventsTextBox.ReadOnly = true;
        _eventsTextBox.ScrollBars = ScrollBars.Both;
        _eventsTextBox.WordWrap = false;
        _eventsTextBox.Font = new Font("Consolas", 9F);

        _statusLabel.Dock = DockStyle.Fill;
        _statusLabel.AutoSize = true;
        _statusLabel.Text = "Ready";

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft
        };

        buttonPanel.Controls.Add(CreateButton("Close", delegate { Close(); }));
        buttonPanel.Controls.Add(CreateButton("Refresh", delegate { LoadActivity(); }));

        layout.Controls.Add(operationLabel, 0, 0);
        layout.Controls.Add(_operationsGrid, 0, 1);
        layout.Controls.Add(eventsLabel, 0, 2);
        layout.Controls.Add(_eventsTextBox, 0, 3);
        layout.Controls.Add(_statusLabel, 0, 4);
        layout.Controls.Add(buttonPanel, 0, 5);

        Controls.Add(layout);
    }

    private Button CreateButton(string text, EventHandler onClick)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            Height = 32,
            Margin = new Padding(4)
        };

        button.Click += onClick;
        return button;
    }

    private void LoadActivity()
    {
        // The grid is bound to this list, so clearing and refilling it redraws every row on each
        // refresh.
        _operationRows.Clear();

        foreach (var server in _host.Repository.Servers.OrderBy(server => server.Name))
        {
            // A null current operation is shown as "Not busy".
            var operation = _host.Operations.GetCurrentOperation(server.Id) ?? "Not busy";

            _operationRows.Add(new OperationRow
            {
                ServerName = server.Name,
                Status = server.Status.ToString(),
                Operation = operation
            });
        }

        var events = _host.Events.ReadTail(300).ToList();
        // An empty result shows a placeholder instead of a blank box.
        _eventsTextBox.Text = events.Count == 0
            ? "No events yet."
            : string.Join(Environment.NewLine, events);
        _eventsTextBox.SelectionStart = _eventsTextBox.TextLength;
        _eventsTextBox.ScrollToCaret();
        _statusLabel.Text = $"Updated: {DateTime.Now:T}";
    }

    private void Events_EventAdded(object? sender, ValnoVik.Models.ServerEvent e)
    {
        // Posting to a disposed form would throw, so late events are ignored.
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(LoadActivity));
            return;
        }

        LoadActivity();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _refreshTimer.Stop();
        _refreshTimer.Dispose();
        _host.Events.EventAdded -= Events_EventAdded;
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Since AutoGenerateColumns is false, these property names must match the DataPropertyName
    /// strings in InitializeComponent, or the columns stay empty.
    /// </summary>
    private sealed class OperationRow
    {
        public string ServerName { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public string Operation { get; set; } = string.Empty;
    }
}

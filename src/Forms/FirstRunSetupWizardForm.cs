/*
 * Runs a multi-page wizard that collects first-run settings and writes them through the same
 * settings services the rest of the app reads. The pages are built once in the constructor and
 * ShowPage shows one at a time. Each navigation also saves non-secret progress into a shared
 * setup-state record, unless the wizard was reopened after setup had already ended. Next checks
 * the current page, and leaving the readiness page reruns RunReadinessAsync and stops on blocking
 * failures. Finish runs readiness once more, then SaveSetupAsync commits everything and marks
 * setup complete. A shared _busy flag set by SetBusy disables navigation during long operations
 * and cancels closing.
 */
using System.Drawing;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// First-run setup wizard. It reuses the existing settings services so setup and the
/// Control Center store the same values in the same places.
/// </summary>
public sealed class FirstRunSetupWizardForm : Form
{
    /// <summary>
    /// Page indexes. They index _pages, StepNames, PageTitles and PageDescriptions in parallel, so
    /// BuildMainArea must add pages in this same order. WelcomePage and FinishPage are also the
    /// bounds that ShowPage and CaptureState clamp to.
    /// </summary>
    private const int WelcomePage = 0;
    private const int FoldersPage = 1;
    private const int PreferencesPage = 2;
    private const int CloudPage = 3;
    private const int OwnerPage = 4;
    private const int FirstServerPage = 5;
    private const int ReadinessPage = 6;
    private const int FinishPage = 7;

    /// <summary>
    /// Sidebar captions, one per page in page-constant order. BuildSidebar makes one label per
    /// entry, so this array's length sets how many step labels ShowPage recolors.
    /// </summary>
    private static readonly string[] StepNames =
    [
        "Welcome",
        "Tools & Folders",
        "Backups & Alerts",
        "Cloud & API",
        "Owner Account",
        "First Server",
        "Readiness Check",
        "Finish"
    ];

    /// <summary>
    /// Header titles read by ShowPage as PageTitles[_pageIndex]. There must be one entry per page,
    /// or showing the last pages throws an index exception.
    /// </summary>
    private static readonly string[] PageTitles =
    [
        "Welcome to ValnoVik",
        "Configure SteamCMD and storage folders",
        "Configure backups, safeguards, and alerts",
        "Choose remote access options",
        "Create the first Owner account",
        "Add or import your first server",
        "Run the final readiness check",
        "Review and complete setup"
    ];

    /// <summary>
    /// Header descriptions, indexed exactly like PageTitles. The same rule of one entry per page
    /// applies.
    /// </summary>
    private static readonly string[] PageDescriptions =
    [
        "Set up this PC, then sign in with your Elsatia subscription account.",
        "These paths are used by real installs, updates, backups, and support exports.",
        "Set sensible defaults now; every option can be changed later in the Control Center.",
        "Elsatia Cloud activation and PC registration are required before creating server records. Local API remains optional.",
        "The Owner account protects future administrative and remote-management features.",
        "Add or import a server after the purchase email, license key, registered PC, and cloud relay are verified.",
        "The wizard checks the settings that are required for a dependable first launch.",
        "No password or webhook value is shown in this summary."
    ];

    /// <summary>
    /// Shared application host. It supplies the live settings object, the server repository, game
    /// profiles, the SteamCMD helper, cloud provisioning and the save and restart calls.
    /// </summary>
    private readonly AppHost _host;
    /// <summary>
    /// Persists the setup-state record. SaveProgress is used while the wizard runs, MarkCompleted
    /// by Finish and MarkSkipped by Set Up Later.
    /// </summary>
    private readonly FirstRunSetupService _setupService;
    /// <summary>
    /// The single mutable state record, read once in the constructor. CaptureState and
    /// SaveSetupAsync write into it before it is handed back to the setup service.
    /// </summary>
    private readonly FirstRunSetupState _state;
    /// <summary>
    /// These four services are built over the data root in the constructor. They are re-read and
    /// re-saved in SaveSetupAsync, so the wizard and the Control Center share one storage location.
    /// </summary>
    private readonly AppControlCenterSettingsService _controlCenterSettings;
    private readonly PermissionService _permissions;
    private readonly AlertNotificationService _alerts;
    private readonly ResourceAlertService _resourceAlerts;
    /// <summary>
    /// Owned by the form and used only by the Find button.
    /// </summary>
    private readonly SteamCmdDiscoveryService _steamCmdDiscovery = new();
    /// <summary>
    /// True when the stored state is already Completed or Skipped. In that case the wizard starts
    /// at Welcome and never saves progress. The skip button reads Close, and closing does not ask
    /// for confirmation.
    /// </summary>
    private readonly bool _openedAfterSetup;
    /// <summary>
    /// Filled by BuildMainArea in page-constant order, so a list index equals a page constant.
    /// </summary>
    private readonly List<Panel> _pages = [];
    /// <summary>
    /// One label per StepNames entry. ShowPage recolors them to mark done, current and upcoming
    /// steps.
    /// </summary>
    private readonly List<Label> _stepLabels = [];

    /// <summary>
    /// Header and footer controls. ShowPage sets their text and visibility, and SetBusy toggles the
    /// buttons.
    /// </summary>
    private readonly Label _titleLabel = new();
    private readonly Label _descriptionLabel = new();
    private readonly Label _statusLabel = new();
    private readonly Button _backButton = new();
    private readonly Button _nextButton = new();
    private readonly Button _finishButton = new();
    private readonly Button _skipButton = new();

    /// <summary>
    /// Folder page editors. Validation, readiness, the summary and the final save all read these
    /// boxes directly, so their text is the working value until Finish commits it.
    /// </summary>
    private readonly TextBox _steamCmdPathBox = new();
    private readonly TextBox _serversFolderBox = new();
    private readonly TextBox _backupFolderBox = new();
    private readonly TextBox _exportFolderBox = new();
    private readonly Label _steamCmdStatusLabel = new();
    private readonly Button _findSteamCmdButton = new();
    private readonly Button _installSteamCmdButton = new();

    /// <summary>
    /// Retention and launch options. BuildPreferencesPage sets their ranges, then LoadDefaults
    /// overwrites the starting values from settings.
    /// </summary>
    private readonly CheckBox _backupRetentionBox = new();
    private readonly NumericUpDown _backupCountBox = new();
    private readonly NumericUpDown _backupAgeBox = new();
    private readonly CheckBox _resourceAlertsLaunchBox = new();
    private readonly CheckBox _scheduledTasksLaunchBox = new();
    private readonly CheckBox _confirmStartStopBox = new();
    private readonly CheckBox _confirmDangerousBox = new();

    /// <summary>
    /// Resource-alert thresholds and Discord delivery controls from the preferences page.
    /// </summary>
    private readonly CheckBox _resourceAlertsEnabledBox = new();
    private readonly NumericUpDown _cpuThresholdBox = new();
    private readonly NumericUpDown _ramThresholdBox = new();
    private readonly NumericUpDown _diskThresholdBox = new();
    private readonly NumericUpDown _alertIntervalBox = new();
    private readonly CheckBox _discordAlertsBox = new();
    /// <summary>
    /// Masked by default. _showWebhookBox flips the masking while the user edits.
    /// </summary>
    private readonly TextBox _discordWebhookBox = new();
    private readonly CheckBox _showWebhookBox = new();
    private readonly Button _testDiscordButton = new();
    private readonly Label _discordStatusLabel = new();

    /// <summary>
    /// Local API toggle and port, and the cloud status display with the button that opens the cloud
    /// setup dialog.
    /// </summary>
    private readonly CheckBox _enableLocalApiBox = new();
    private readonly NumericUpDown _apiPortBox = new();
    private readonly Label _cloudStatusLabel = new();
    private readonly Button _openCloudSetupButton = new();

    /// <summary>
    /// Owner credential fields. LoadDefaults disables them when the permission store already has an
    /// Owner.
    /// </summary>
    private readonly TextBox _ownerUsernameBox = new();
    private readonly TextBox _ownerDisplayNameBox = new();
    private readonly TextBox _ownerPasswordBox = new();
    private readonly TextBox _ownerConfirmPasswordBox = new();
    private readonly Label _ownerNoteLabel = new();

    /// <summary>
    /// First-server list. The add and import buttons are enabled only while cloud provisioning
    /// allows it.
    /// </summary>
    private readonly ListBox _serverListBox = new();
    private readonly Label _serverCountLabel = new();
    private readonly Button _addServerButton = new();
    private readonly Button _importServerButton = new();

    /// <summary>
    /// Readiness grid and summary label filled by RunReadinessAsync, plus the read-only final
    /// summary box.
    /// </summary>
    private readonly ListView _readinessList = new();
    private readonly Label _readinessSummaryLabel = new();
    private readonly Button _runReadinessButton = new();
    private readonly RichTextBox _summaryBox = new();

    /// <summary>
    /// Current page. It only changes through ShowPage, which clamps it to 0..7.
    /// </summary>
    private int _pageIndex;
    /// <summary>
    /// Set only through SetBusy. Every action handler returns early while it is true, and
    /// FormClosing cancels.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Reentrancy guard. A second call to RunReadinessAsync while one is running returns at once.
    /// </summary>
    private bool _readinessRunning;
    /// <summary>
    /// Starts true, so Next, Finish and the summary treat readiness as failed until a completed run
    /// finds no blocking failure. A thrown check also sets it back to true.
    /// </summary>
    private bool _readinessHasBlockingFailures = true;

    public FirstRunSetupWizardForm(AppHost host, FirstRunSetupService? setupService = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // When no service is injected, a default FirstRunSetupService is built from the host's
        // paths.
        _setupService = setupService ?? new FirstRunSetupService(host.Paths);
        _state = _setupService.GetState();
        // This must be computed before InitializeComponent, because the skip button's caption
        // depends on it.
        _openedAfterSetup = _state.Completed || _state.Skipped;
        _controlCenterSettings = new AppControlCenterSettingsService(host.Paths.DataRoot);
        _permissions = new PermissionService(host.Paths.DataRoot);
        _alerts = new AlertNotificationService(host.Paths.DataRoot);
        _resourceAlerts = new ResourceAlertService(host);

        Text = "ValnoVik - First-Run Setup";
        MinimumSize = new Size(1080, 760);
        Size = new Size(1180, 820);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = UiTheme.Background;
        ForeColor = UiTheme.Text;
        Font = UiTheme.BodyFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = false;
        var icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "servermanager.ico");
        // The icon is optional. If the file is missing, the default form icon stays.
        if (File.Exists(icoPath)) Icon = new Icon(icoPath);

        // Order matters here. The controls must exist before LoadDefaults fills them, and both
        // must run before ShowPage reads the pages and labels.
        InitializeComponent();
        LoadDefaults();
        // A resumed setup reopens at its saved step, clamped to the valid range: a stored 9
        // becomes FinishPage and -1 becomes WelcomePage. A wizard reopened after setup always
        // starts at Welcome.
        var initialPage = _openedAfterSetup ? WelcomePage : Math.Clamp(_state.CurrentStep, WelcomePage, FinishPage);
        // saveProgress is false so that just opening the wizard does not overwrite the stored
        // state.
        ShowPage(initialPage, saveProgress: false);
        // Hooked last, so errors during construction never reach the closing handler.
        FormClosing += FirstRunSetupWizardForm_FormClosing;
    }

    /// <summary>
    /// Builds the root grid: a fixed 250-pixel sidebar column and a main column that takes the
    /// remaining width.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = UiTheme.Background,
            Padding = new Padding(0)
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        root.Controls.Add(BuildSidebar(), 0, 0);
        root.Controls.Add(BuildMainArea(), 1, 0);
        Controls.Add(root);
    }

    /// <summary>
    /// Builds the sidebar in three rows: the brand label, the step list stretching to fill the
    /// middle row, and a footnote at the bottom.
    /// </summary>
    private Control BuildSidebar()
    {
        var sidebar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = UiTheme.Panel,
            Padding = new Padding(22)
        };
        sidebar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        sidebar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        sidebar.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var brand = new Label
        {
            Text = "ELSATIA\nSERVER MANAGER",
            AutoSize = true,
            ForeColor = UiTheme.Text,
            Font = new Font("Segoe UI", 17F, FontStyle.Bold),
            Margin = new Padding(0, 4, 0, 28)
        };

        var stepPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = UiTheme.Panel,
            AutoScroll = false,
            Margin = new Padding(0)
        };

        // Creates one caption per step. The "00" format pads the number, so i = 0 gives "01
        // Welcome" and i = 7 gives "08   Finish".
        for (var i = 0; i < StepNames.Length; i++)
        {
            var step = new Label
            {
                Text = $"{i + 1:00}   {StepNames[i]}",
                Width = 198,
                Height = 38,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.MutedText,
                BackColor = UiTheme.Panel,
                Font = UiTheme.BodyFont,
                Padding = new Padding(8, 0, 4, 0),
                Margin = new Padding(0, 0, 0, 4)
            };
            // Kept in _stepLabels so ShowPage can restyle each step by index.
            _stepLabels.Add(step);
            stepPanel.Controls.Add(step);
        }

        var footnote = new Label
        {
            Text = "Settings are stored under your Windows user profile, not beside the application executable.",
            AutoSize = false,
            Height = 76,
            Dock = DockStyle.Bottom,
            ForeColor = UiTheme.MutedText,
            Font = UiTheme.SubtitleFont,
            Padding = new Padding(0, 10, 0, 0)
        };

        sidebar.Controls.Add(brand, 0, 0);
        sidebar.Controls.Add(stepPanel, 0, 1);
        sidebar.Controls.Add(footnote, 0, 2);
        return sidebar;
    }

    /// <summary>
    /// Builds the main column: an auto-sized header, a page host that takes the spare height, and
    /// an auto-sized footer with status text and buttons.
    /// </summary>
    private Control BuildMainArea()
    {
        var main = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = UiTheme.Background,
            Padding = new Padding(24, 20, 24, 18)
        };
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = UiTheme.Background,
            Margin = new Padding(0, 0, 0, 14)
        };

        _titleLabel.AutoSize = true;
        _titleLabel.ForeColor = UiTheme.Text;
        _titleLabel.Font = UiTheme.TitleFont;
        _titleLabel.Margin = new Padding(0, 0, 0, 6);

        _descriptionLabel.AutoSize = true;
        _descriptionLabel.ForeColor = UiTheme.MutedText;
        _descriptionLabel.Font = UiTheme.SubtitleFont;
        _descriptionLabel.MaximumSize = new Size(820, 0);

        header.Controls.Add(_titleLabel, 0, 0);
        header.Controls.Add(_descriptionLabel, 0, 1);

        var pageHost = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Panel, Padding = new Padding(18) };
        // Adding pages in this order makes each list index match its page constant.
        _pages.Add(BuildWelcomePage());
        _pages.Add(BuildFoldersPage());
        _pages.Add(BuildPreferencesPage());
        _pages.Add(BuildCloudPage());
        _pages.Add(BuildOwnerPage());
        _pages.Add(BuildFirstServerPage());
        _pages.Add(BuildReadinessPage());
        _pages.Add(BuildFinishPage());

        // Every page is docked into the same host and starts hidden. ShowPage toggles Visible, so
        // hidden pages keep their values between visits.
        foreach (var page in _pages)
        {
            page.Dock = DockStyle.Fill;
            page.Visible = false;
            pageHost.Controls.Add(page);
        }

        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = UiTheme.Background,
            Padding = new Padding(0, 12, 0, 0)
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _statusLabel.AutoSize = true;
        _statusLabel.ForeColor = UiTheme.MutedText;
        _statusLabel.Text = "Ready.";
        _statusLabel.Anchor = AnchorStyles.Left;
        _statusLabel.Margin = new Padding(0, 8, 8, 0);

        // With RightToLeft flow, the first control added sits rightmost. Finish and Next share the
        // far-right slot, since ShowPage makes only one of them visible.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = UiTheme.Background,
            Margin = new Padding(0)
        };

        // Each footer button is wired exactly once here, because ConfigureButton adds a Click
        // handler every time it is called.
        ConfigureButton(_finishButton, "Finish Setup", Finish_Click, primary: true);
        ConfigureButton(_nextButton, "Next", Next_Click, primary: true);
        ConfigureButton(_backButton, "Back", Back_Click);
        // After setup has ended, the same button closes the wizard instead of skipping it.
        ConfigureButton(_skipButton, _openedAfterSetup ? "Close" : "Set Up Later", Skip_Click);
        buttons.Controls.Add(_finishButton);
        buttons.Controls.Add(_nextButton);
        buttons.Controls.Add(_backButton);
        buttons.Controls.Add(_skipButton);

        footer.Controls.Add(_statusLabel, 0, 0);
        footer.Controls.Add(buttons, 1, 0);

        main.Controls.Add(header, 0, 0);
        main.Controls.Add(pageHost, 0, 1);
        main.Controls.Add(footer, 0, 2);
        return main;
    }

    /// <summary>
    /// Welcome page with introductory text only. It has no editors and no validation.
    /// </summary>
    private Panel BuildWelcomePage()
    {
        var page = CreatePage();
        var stack = CreateStack();

        stack.Controls.Add(new Label
        {
            Text = "The setup wizard writes directly to the settings used by installs, updates, backups, alerts, and remote access. You can safely re-run it later from the Control Center.",
            AutoSize = true,
            MaximumSize = new Size(800, 0),
            ForeColor = UiTheme.Text,
            Font = new Font(UiTheme.BodyFont.FontFamily, 10.5F),
            Margin = new Padding(0, 0, 0, 18)
        });

        stack.Controls.Add(new Label
        {
            Text = "ValnoVik requires an active Elsatia subscription. After setup you sign in with your Elsatia account (the account email you used to subscribe at subscriptions.example) and this PC is registered to your subscription. Server management, remote access and cloud features are available once sign-in succeeds.",
            AutoSize = true,
            MaximumSize = new Size(800, 0),
            ForeColor = UiTheme.Text,
            BackColor = UiTheme.PanelAlt,
            Padding = new Padding(12),
            Margin = new Padding(0, 0, 0, 0)
        });

        stack.Controls.Add(new Label
        {
            Text = "Setup covers SteamCMD, writable folders, backup retention, resource alerts, Discord delivery, an Owner account, an optional first server, and a final readiness check.",
            AutoSize = true,
            MaximumSize = new Size(800, 0),
            ForeColor = UiTheme.MutedText,
            Margin = new Padding(0, 24, 0, 0)
        });

        page.Controls.Add(stack);
        return page;
    }

    /// <summary>
    /// Folder page: one row per path editor plus a status row. It is validated by
    /// ValidateFoldersPage.
    /// </summary>
    private Panel BuildFoldersPage()
    {
        var page = CreatePage();
        var stack = CreateStack();

        var folders = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 5,
            BackColor = UiTheme.Panel
        };
        folders.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        folders.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        ConfigureTextBox(_steamCmdPathBox);
        ConfigureTextBox(_serversFolderBox);
        ConfigureTextBox(_backupFolderBox);
        ConfigureTextBox(_exportFolderBox);
        var steamBrowse = CreateButton("Browse", BrowseSteamCmd_Click);
        ConfigureButton(_findSteamCmdButton, "Find", FindSteamCmd_Click);
        ConfigureButton(_installSteamCmdButton, "Install", InstallSteamCmd_Click, primary: true);

        // The SteamCMD row gets three buttons: Browse picks a file, Find searches, and Install
        // downloads.
        AddFieldRow(folders, 0, "SteamCMD", CreateEditorWithButtons(_steamCmdPathBox, steamBrowse, _findSteamCmdButton, _installSteamCmdButton));
        // Each Browse lambda passes its own target box and dialog title to the shared
        // BrowseFolderInto.
        AddFieldRow(folders, 1, "Servers folder", CreateEditorWithButtons(_serversFolderBox,
            CreateButton("Browse", (_, _) => BrowseFolderInto(_serversFolderBox, "Select the default server installation folder"))));
        AddFieldRow(folders, 2, "Backup folder", CreateEditorWithButtons(_backupFolderBox,
            CreateButton("Browse", (_, _) => BrowseFolderInto(_backupFolderBox, "Select the default backup folder"))));
        AddFieldRow(folders, 3, "Export folder", CreateEditorWithButtons(_exportFolderBox,
            CreateButton("Browse", (_, _) => BrowseFolderInto(_exportFolderBox, "Select the diagnostics and export folder"))));

        // Written by RefreshSteamCmdStatus, and also by the Find progress callback and the Install
        // handler.
        _steamCmdStatusLabel.AutoSize = true;
        _steamCmdStatusLabel.ForeColor = UiTheme.MutedText;
        _steamCmdStatusLabel.Margin = new Padding(0, 8, 0, 0);
        AddFieldRow(folders, 4, "Status", _steamCmdStatusLabel);

        stack.Controls.Add(CreateSection("Core paths", folders));
        stack.Controls.Add(new Label
        {
            Text = "The wizard creates and write-tests each folder. Avoid Windows, Program Files, Desktop, Documents, OneDrive, and the application folder for live server installations.",
            AutoSize = true,
            MaximumSize = new Size(800, 0),
            ForeColor = UiTheme.MutedText,
            Margin = new Padding(0, 14, 0, 0)
        });

        page.Controls.Add(stack);
        return page;
    }

    /// <summary>
    /// Preferences page with four sections: backup retention, launch and confirmation options,
    /// resource alerts, and Discord notifications.
    /// </summary>
    private Panel BuildPreferencesPage()
    {
        var page = CreatePage();
        var stack = CreateStack();

        var retention = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = UiTheme.Panel };
        retention.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
        retention.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        ConfigureCheckBox(_backupRetentionBox, "Automatically remove old backups");
        // These starting values are placeholders for layout. LoadDefaults replaces them with the
        // clamped values from settings.
        ConfigureNumeric(_backupCountBox, 1, 500, 10);
        ConfigureNumeric(_backupAgeBox, 1, 3650, 14);
        AddFieldRow(retention, 0, "Retention", _backupRetentionBox);
        AddFieldRow(retention, 1, "Keep at least", CreateNumericWithSuffix(_backupCountBox, "backups per server"));
        AddFieldRow(retention, 2, "Maximum age", CreateNumericWithSuffix(_backupAgeBox, "days"));
        stack.Controls.Add(CreateSection("Backup retention", retention));

        var startup = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            BackColor = UiTheme.Panel
        };
        // The controls are added before being configured. The order of the two steps does not
        // matter, because configuring only sets display properties.
        startup.Controls.Add(_resourceAlertsLaunchBox);
        startup.Controls.Add(_scheduledTasksLaunchBox);
        startup.Controls.Add(_confirmStartStopBox);
        startup.Controls.Add(_confirmDangerousBox);
        ConfigureCheckBox(_resourceAlertsLaunchBox, "Start resource-alert checks when the app launches");
        ConfigureCheckBox(_scheduledTasksLaunchBox, "Start scheduled-task checks when the app launches");
        ConfigureCheckBox(_confirmStartStopBox, "Confirm start, stop, and restart actions");
        ConfigureCheckBox(_confirmDangerousBox, "Confirm delete, restore, overwrite, and other dangerous actions");
        stack.Controls.Add(CreateSection("Launch and safety behavior", startup));

        var alerts = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = UiTheme.Panel };
        alerts.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
        alerts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        ConfigureCheckBox(_resourceAlertsEnabledBox, "Enable per-server resource alerts");
        ConfigureNumeric(_cpuThresholdBox, 1, 100, 90);
        // The RAM threshold is in MB, from 128 up to 1048576 (1 TB).
        ConfigureNumeric(_ramThresholdBox, 128, 1048576, 4096);
        ConfigureNumeric(_diskThresholdBox, 1, 100000, 10);
        ConfigureNumeric(_alertIntervalBox, 15, 3600, 60);
        AddFieldRow(alerts, 0, "Resource alerts", _resourceAlertsEnabledBox);
        AddFieldRow(alerts, 1, "CPU threshold", CreateNumericWithSuffix(_cpuThresholdBox, "%"));
        AddFieldRow(alerts, 2, "RAM threshold", CreateNumericWithSuffix(_ramThresholdBox, "MB"));
        AddFieldRow(alerts, 3, "Minimum free disk", CreateNumericWithSuffix(_diskThresholdBox, "GB"));
        AddFieldRow(alerts, 4, "Check interval", CreateNumericWithSuffix(_alertIntervalBox, "seconds"));
        stack.Controls.Add(CreateSection("Resource alerts", alerts));

        var discord = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = UiTheme.Panel };
        discord.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
        discord.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        ConfigureCheckBox(_discordAlertsBox, "Enable Discord notifications");
        ConfigureTextBox(_discordWebhookBox);
        _discordWebhookBox.UseSystemPasswordChar = true;
        ConfigureCheckBox(_showWebhookBox, "Show webhook while editing");
        // Unchecking Show masks the webhook again, because masking is the inverse of the checkbox.
        _showWebhookBox.CheckedChanged += (_, _) => _discordWebhookBox.UseSystemPasswordChar = !_showWebhookBox.Checked;
        ConfigureButton(_testDiscordButton, "Send Test", TestDiscord_Click, primary: true);
        _discordStatusLabel.AutoSize = true;
        _discordStatusLabel.ForeColor = UiTheme.MutedText;
        _discordStatusLabel.Margin = new Padding(0, 7, 0, 0);
        AddFieldRow(discord, 0, "Discord", _discordAlertsBox);
        AddFieldRow(discord, 1, "Webhook URL", CreateEditorWithButtons(_discordWebhookBox, _testDiscordButton));
        AddFieldRow(discord, 2, "Privacy", _showWebhookBox);
        AddFieldRow(discord, 3, "Delivery", _discordStatusLabel);
        stack.Controls.Add(CreateSection("Discord notifications", discord));

        page.Controls.Add(stack);
        return page;
    }

    /// <summary>
    /// Cloud page: the local API toggle and port, plus the cloud provisioning status and the button
    /// that opens the cloud setup dialog.
    /// </summary>
    private Panel BuildCloudPage()
    {
        var page = CreatePage();
        var stack = CreateStack();

        var api = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = UiTheme.Panel };
        api.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        api.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        ConfigureCheckBox(_enableLocalApiBox, "Enable the local API in this-computer-only mode");
        // The range limits the box to valid TCP ports. LoadDefaults then replaces 5179 with the
        // saved ApiPort.
        ConfigureNumeric(_apiPortBox, 1, 65535, 5179);
        AddFieldRow(api, 0, "Local API", _enableLocalApiBox);
        AddFieldRow(api, 1, "Port", _apiPortBox);
        stack.Controls.Add(CreateSection("Local API", api));

        var cloud = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = UiTheme.Panel };
        _cloudStatusLabel.AutoSize = true;
        _cloudStatusLabel.MaximumSize = new Size(760, 0);
        _cloudStatusLabel.ForeColor = UiTheme.MutedText;
        _cloudStatusLabel.Margin = new Padding(0, 0, 0, 12);
        ConfigureButton(_openCloudSetupButton, "Open Elsatia Cloud Setup", OpenCloudSetup_Click, primary: true);
        _openCloudSetupButton.Anchor = AnchorStyles.Left;
        cloud.Controls.Add(_cloudStatusLabel);
        cloud.Controls.Add(_openCloudSetupButton);

        cloud.Controls.Add(new Label
        {
            Text = "Cloud mode uses an outbound relay and does not require opening an inbound management port. A valid license and registered device are required before the relay can connect.",
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            ForeColor = UiTheme.MutedText,
            Margin = new Padding(0, 14, 0, 0)
        });
        stack.Controls.Add(CreateSection("Elsatia Cloud", cloud));

        page.Controls.Add(stack);
        return page;
    }

    /// <summary>
    /// Owner page. ValidateOwnerPage checks these fields only when no Owner exists yet.
    /// </summary>
    private Panel BuildOwnerPage()
    {
        var page = CreatePage();
        var stack = CreateStack();

        var owner = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = UiTheme.Panel };
        owner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        owner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        ConfigureTextBox(_ownerUsernameBox);
        ConfigureTextBox(_ownerDisplayNameBox);
        ConfigureTextBox(_ownerPasswordBox);
        ConfigureTextBox(_ownerConfirmPasswordBox);
        _ownerPasswordBox.UseSystemPasswordChar = true;
        _ownerConfirmPasswordBox.UseSystemPasswordChar = true;
        AddFieldRow(owner, 0, "Username", _ownerUsernameBox);
        AddFieldRow(owner, 1, "Display name", _ownerDisplayNameBox);
        AddFieldRow(owner, 2, "Password", _ownerPasswordBox);
        AddFieldRow(owner, 3, "Confirm password", _ownerConfirmPasswordBox);
        stack.Controls.Add(CreateSection("Owner credentials", owner));

        _ownerNoteLabel.AutoSize = true;
        _ownerNoteLabel.MaximumSize = new Size(800, 0);
        _ownerNoteLabel.ForeColor = UiTheme.MutedText;
        _ownerNoteLabel.Margin = new Padding(0, 14, 0, 0);
        stack.Controls.Add(_ownerNoteLabel);
        stack.Controls.Add(new Label
        {
            Text = "Use at least 8 characters. Password hashes are stored for the current installation; the plaintext password is never written to the setup-state file.",
            AutoSize = true,
            MaximumSize = new Size(800, 0),
            ForeColor = UiTheme.MutedText,
            Margin = new Padding(0, 10, 0, 0)
        });
        page.Controls.Add(stack);
        return page;
    }

    /// <summary>
    /// First-server page. It lists the repository's servers and offers Add and Import, both gated
    /// on cloud provisioning.
    /// </summary>
    private Panel BuildFirstServerPage()
    {
        var page = CreatePage();
        var stack = CreateStack();

        _serverCountLabel.AutoSize = true;
        _serverCountLabel.ForeColor = UiTheme.Text;
        _serverCountLabel.Font = UiTheme.HeaderFont;
        _serverCountLabel.Margin = new Padding(0, 0, 0, 10);

        _serverListBox.Dock = DockStyle.Top;
        _serverListBox.Height = 280;
        _serverListBox.BackColor = UiTheme.InputBackground;
        _serverListBox.ForeColor = UiTheme.Text;
        _serverListBox.BorderStyle = BorderStyle.FixedSingle;

        // RefreshCloudStatus and SetBusy decide whether these two buttons are enabled. Both
        // handlers also re-check the gate when clicked.
        ConfigureButton(_addServerButton, "Add Server", AddFirstServer_Click, primary: true);
        ConfigureButton(_importServerButton, "Import Profile", ImportFirstServer_Click);
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            BackColor = UiTheme.Panel,
            Margin = new Padding(0, 10, 0, 0)
        };
        actions.Controls.Add(_addServerButton);
        actions.Controls.Add(_importServerButton);

        var section = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = UiTheme.Panel };
        section.Controls.Add(_serverCountLabel);
        section.Controls.Add(_serverListBox);
        section.Controls.Add(actions);
        stack.Controls.Add(CreateSection("Configured servers", section));

        stack.Controls.Add(new Label
        {
            Text = "Adding a record does not install the game server yet. After setup, select it in the dashboard and run Install / Update.",
            AutoSize = true,
            MaximumSize = new Size(800, 0),
            ForeColor = UiTheme.MutedText,
            Margin = new Padding(0, 14, 0, 0)
        });

        page.Controls.Add(stack);
        return page;
    }

    /// <summary>
    /// Readiness page: a three-column results grid, a rerun button and a summary label.
    /// </summary>
    private Panel BuildReadinessPage()
    {
        var page = CreatePage();
        var stack = CreateStack();

        _readinessList.Dock = DockStyle.Top;
        _readinessList.Height = 390;
        _readinessList.View = View.Details;
        _readinessList.FullRowSelect = true;
        _readinessList.GridLines = true;
        _readinessList.HideSelection = false;
        _readinessList.BackColor = UiTheme.InputBackground;
        _readinessList.ForeColor = UiTheme.Text;
        _readinessList.Columns.Add("Check", 220);
        _readinessList.Columns.Add("Status", 100);
        _readinessList.Columns.Add("Details", 500);

        ConfigureButton(_runReadinessButton, "Run Check Again", RunReadiness_Click, primary: true);
        _readinessSummaryLabel.AutoSize = true;
        _readinessSummaryLabel.MaximumSize = new Size(800, 0);
        _readinessSummaryLabel.ForeColor = UiTheme.MutedText;
        _readinessSummaryLabel.Margin = new Padding(0, 10, 0, 0);

        var section = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = UiTheme.Panel };
        section.Controls.Add(_readinessList);
        section.Controls.Add(_runReadinessButton);
        section.Controls.Add(_readinessSummaryLabel);
        stack.Controls.Add(CreateSection("System readiness", section));

        page.Controls.Add(stack);
        return page;
    }

    /// <summary>
    /// Finish page: a read-only, non-wrapping monospace box that RenderSummary rewrites each time
    /// the page is shown.
    /// </summary>
    private Panel BuildFinishPage()
    {
        var page = CreatePage();

        _summaryBox.Dock = DockStyle.Fill;
        _summaryBox.ReadOnly = true;
        _summaryBox.BackColor = UiTheme.InputBackground;
        _summaryBox.ForeColor = UiTheme.Text;
        _summaryBox.BorderStyle = BorderStyle.FixedSingle;
        _summaryBox.Font = new Font("Consolas", 10F);
        _summaryBox.WordWrap = false;

        page.Controls.Add(_summaryBox);
        return page;
    }

    /// <summary>
    /// Fills every editor from stored settings. For folders and most toggles, an unfinished saved
    /// setup takes precedence over the live settings.
    /// </summary>
    private void LoadDefaults()
    {
        var control = _controlCenterSettings.GetSettings();
        var alerts = _alerts.GetSettings();
        var resources = _resourceAlerts.GetSettings();
        // The wizard counts as resuming only when the state was saved at least once and setup was
        // neither completed nor skipped. Retention values, thresholds and the webhook always come
        // from live settings, because CaptureState stores none of them.
        var resumingUnfinishedSetup = _state.LastSavedUtc.HasValue && !_openedAfterSetup;
        // FirstNonEmpty returns the first value that is not blank, trimmed. When not resuming, the
        // first argument is empty and is skipped. For example, a blank state path, a whitespace
        // host path and a filled control-center path yield the trimmed control-center path.
        var steamCmd = FirstNonEmpty(resumingUnfinishedSetup ? _state.SteamCmdPath : string.Empty, _host.Settings.SteamCmdPath, control.SteamCmdPath);
        var servers = FirstNonEmpty(resumingUnfinishedSetup ? _state.DefaultServersPath : string.Empty, _host.Settings.DefaultServersPath, control.DefaultServersFolder);
        var backups = FirstNonEmpty(resumingUnfinishedSetup ? _state.DefaultBackupPath : string.Empty, _host.Settings.DefaultBackupPath, control.DefaultBackupFolder);
        var exports = FirstNonEmpty(resumingUnfinishedSetup ? _state.DefaultExportPath : string.Empty, _host.Settings.DefaultExportPath, control.DefaultExportFolder);

        _steamCmdPathBox.Text = steamCmd;
        _serversFolderBox.Text = servers;
        _backupFolderBox.Text = backups;
        _exportFolderBox.Text = exports;

        _backupRetentionBox.Checked = _host.Settings.BackupRetentionEnabled;
        // Converts the stored value into the box's range, because assigning an out-of-range Value
        // throws. For example, a stored 0 becomes 1 and a stored 9999 becomes 500.
        _backupCountBox.Value = ClampDecimal(_host.Settings.BackupRetentionMaxBackupsPerServer, _backupCountBox.Minimum, _backupCountBox.Maximum);
        _backupAgeBox.Value = ClampDecimal(_host.Settings.BackupRetentionMaxAgeDays, _backupAgeBox.Minimum, _backupAgeBox.Maximum);
        _resourceAlertsLaunchBox.Checked = resumingUnfinishedSetup ? _state.StartResourceAlertsOnLaunch : _host.Settings.StartResourceAlertsOnLaunch;
        _scheduledTasksLaunchBox.Checked = resumingUnfinishedSetup ? _state.StartScheduledTasksOnLaunch : _host.Settings.StartScheduledTasksOnLaunch;
        _confirmStartStopBox.Checked = resumingUnfinishedSetup ? _state.ConfirmStartStopActions : _host.Settings.ConfirmStartStopActions;
        _confirmDangerousBox.Checked = resumingUnfinishedSetup ? _state.ConfirmDangerousActions : _host.Settings.ConfirmDangerousActions;

        _resourceAlertsEnabledBox.Checked = resumingUnfinishedSetup ? _state.EnableResourceAlerts : resources.Enabled;
        _cpuThresholdBox.Value = ClampDecimal(resources.CpuThresholdPercent, _cpuThresholdBox.Minimum, _cpuThresholdBox.Maximum);
        _ramThresholdBox.Value = ClampDecimal(resources.RamThresholdMb, _ramThresholdBox.Minimum, _ramThresholdBox.Maximum);
        _diskThresholdBox.Value = ClampDecimal(resources.DiskFreeThresholdGb, _diskThresholdBox.Minimum, _diskThresholdBox.Maximum);
        _alertIntervalBox.Value = ClampDecimal(resources.CheckIntervalSeconds, _alertIntervalBox.Minimum, _alertIntervalBox.Maximum);
        _discordAlertsBox.Checked = resumingUnfinishedSetup ? _state.EnableDiscordAlerts : alerts.DiscordEnabled;
        // The webhook is always loaded. The status line only says it is configured when the
        // Discord checkbox is on; it has not been tested.
        _discordWebhookBox.Text = alerts.DiscordWebhookUrl;
        _discordStatusLabel.Text = _discordAlertsBox.Checked
            ? "Webhook is configured but has not been tested in this session."
            : "Discord delivery is optional.";

        _enableLocalApiBox.Checked = resumingUnfinishedSetup ? _state.EnableLocalApi : _host.Settings.ApiEnabled;
        _apiPortBox.Value = ClampDecimal(_host.Settings.ApiPort, _apiPortBox.Minimum, _apiPortBox.Maximum);

        // Suggested Owner name and display name. They are used only when no Owner exists.
        _ownerUsernameBox.Text = "owner";
        _ownerDisplayNameBox.Text = Environment.UserName;
        // When an Owner already exists, its fields are disabled and ValidateOwnerPage passes
        // without checking them.
        var ownerExists = _permissions.HasOwnerUser();
        SetOwnerFieldsEnabled(!ownerExists);
        _ownerNoteLabel.Text = ownerExists
            ? "An account already exists. Setup will keep the existing permission database and will not create another Owner automatically."
            : "Create the first Owner account. You will use it when protected desktop, web, or mobile features require authentication.";

        // Also sets the enabled state of the add and import buttons, through RefreshCloudStatus.
        RefreshSteamCmdStatus();
        RefreshCloudStatus();
        RefreshServerList();
    }

    /// <summary>
    /// Central navigation. It shows one page, restyles the steps, updates the header and buttons,
    /// refreshes live data for certain pages and saves progress.
    /// </summary>
    private void ShowPage(int index, bool saveProgress = true)
    {
        // The clamp keeps Back on Welcome and Next on Finish within range. For example, an index
        // of -1 becomes 0.
        _pageIndex = Math.Clamp(index, WelcomePage, FinishPage);
        for (var i = 0; i < _pages.Count; i++)
            _pages[i].Visible = i == _pageIndex;

        // Steps before the current one turn success-colored, the current one is accented and bold,
        // and later ones stay muted.
        for (var i = 0; i < _stepLabels.Count; i++)
        {
            var active = i == _pageIndex;
            var complete = i < _pageIndex;
            _stepLabels[i].BackColor = active ? UiTheme.AccentDark : UiTheme.Panel;
            _stepLabels[i].ForeColor = active ? Color.White : complete ? UiTheme.Success : UiTheme.MutedText;
            _stepLabels[i].Font = active ? UiTheme.HeaderFont : UiTheme.BodyFont;
        }

        _titleLabel.Text = PageTitles[_pageIndex];
        _descriptionLabel.Text = PageDescriptions[_pageIndex];
        // Back is enabled only after the first page. Next is hidden on the last page and Finish
        // appears there instead.
        _backButton.Enabled = _pageIndex > WelcomePage && !_busy;
        _nextButton.Visible = _pageIndex < FinishPage;
        _nextButton.Enabled = !_busy;
        _finishButton.Visible = _pageIndex == FinishPage;
        _finishButton.Enabled = !_busy;
        // Makes Enter trigger whichever primary button is showing.
        AcceptButton = _pageIndex == FinishPage ? _finishButton : _nextButton;

        // These pages show data that dialogs opened elsewhere can change, so they are re-read on
        // every visit.
        if (_pageIndex == CloudPage) RefreshCloudStatus();
        if (_pageIndex == FirstServerPage) RefreshServerList();
        // Readiness is posted through BeginInvoke so it runs after the page switch has been
        // painted and ShowPage has returned. Running it inline would start async work in the
        // middle of navigation. A first run resumed at this page calls ShowPage from the
        // constructor, before the window exists, so there readiness runs once it is shown.
        if (_pageIndex == ReadinessPage)
        {
            if (IsHandleCreated) BeginInvoke(() => _ = RunReadinessAsync());
            else Shown += (_, _) => _ = RunReadinessAsync();
        }
        // The summary is rebuilt from the current editor values each time the Finish page appears.
        if (_pageIndex == FinishPage) RenderSummary();

        // Progress is saved only for an unfinished setup, and only when saveProgress is true. The
        // step stored is the page just shown.
        if (saveProgress && !_openedAfterSetup)
        {
            CaptureState(_pageIndex);
            _setupService.SaveProgress(_state);
        }

        // For example, page index 2 gives "Step 3 of 8". SetBusy later overwrites this text with
        // its own status.
        _statusLabel.Text = $"Step {_pageIndex + 1} of {_pages.Count}";
    }

    /// <summary>
    /// Validates the current page before moving forward. On the readiness page it also requires a
    /// fresh readiness run with no blocking failures.
    /// </summary>
    private async void Next_Click(object? sender, EventArgs e) => await UiSafe.RunAsync(this, async () =>
    {
        if (_busy) return;
        if (!ValidateCurrentPage()) return;

        // Readiness is rerun here so the current box values decide. If a run is already in
        // progress, RunReadinessAsync returns at once and the flag keeps its earlier value.
        if (_pageIndex == ReadinessPage)
        {
            await RunReadinessAsync();
            if (_readinessHasBlockingFailures)
            {
                MessageBox.Show(this,
                    "Fix the failed readiness checks before finishing setup. Warnings may be completed later.",
                    "Setup Is Not Ready",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
        }

        ShowPage(_pageIndex + 1);
    }, "FirstRunSetupWizardForm.Next_Click", showDialog: true);

    /// <summary>
    /// Going back never validates, but ShowPage still saves progress for the page it lands on.
    /// </summary>
    private void Back_Click(object? sender, EventArgs e)
    {
        if (_busy) return;
        ShowPage(_pageIndex - 1);
    }

    /// <summary>
    /// Only the folder, preferences, cloud and owner pages have rules. Every other page passes.
    /// </summary>
    private bool ValidateCurrentPage()
    {
        return _pageIndex switch
        {
            FoldersPage => ValidateFoldersPage(),
            PreferencesPage => ValidatePreferencesPage(),
            CloudPage => ValidateCloudPage(),
            OwnerPage => ValidateOwnerPage(),
            _ => true
        };
    }

    /// <summary>
    /// Checks the folder page in order and shows only the first problem: the SteamCMD file, blank
    /// folders, the server-root check, overlap, then writability.
    /// </summary>
    private bool ValidateFoldersPage()
    {
        var steamCmd = _steamCmdPathBox.Text.Trim();
        // The path must name an existing file called steamcmd.exe, compared case-insensitively.
        // "SteamCmd.EXE" passes, while a folder path or a file with another name fails.
        if (string.IsNullOrWhiteSpace(steamCmd) || !File.Exists(steamCmd) || !Path.GetFileName(steamCmd).Equals("steamcmd.exe", StringComparison.OrdinalIgnoreCase))
        {
            ShowValidationMessage("SteamCMD is required before setup can be completed. Use Find, Browse, or Install to select a valid steamcmd.exe.");
            return false;
        }

        var serverFolder = _serversFolderBox.Text.Trim();
        var backupFolder = _backupFolderBox.Text.Trim();
        var exportFolder = _exportFolderBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(serverFolder) || string.IsNullOrWhiteSpace(backupFolder) || string.IsNullOrWhiteSpace(exportFolder))
        {
            ShowValidationMessage("Server, backup, and export folders cannot be blank.");
            return false;
        }

        // safetyReason from IsSafeServerRoot is appended to the message so the user sees why the
        // folder was rejected.
        if (!ServerPathSafetyService.IsSafeServerRoot(serverFolder, out var safetyReason))
        {
            ShowValidationMessage($"Choose a safer server folder. Recommended: C:\\ElsatiaServers.\n\n{safetyReason}");
            return false;
        }

        // All three pairs are tested, so no folder may equal or contain either of the others.
        if (ServerPathSafetyService.PathsOverlap(serverFolder, backupFolder)
            || ServerPathSafetyService.PathsOverlap(serverFolder, exportFolder)
            || ServerPathSafetyService.PathsOverlap(backupFolder, exportFolder))
        {
            ShowValidationMessage("Server, backup, and export folders must be separate and must not contain one another.");
            return false;
        }

        // Each folder goes through ServerPathSafetyService.TryPrepareWritableDirectory. Checking
        // stops at the first folder that fails, and the message names that folder.
        foreach (var item in new[]
        {
            ("Server folder", serverFolder),
            ("Backup folder", backupFolder),
            ("Export folder", exportFolder)
        })
        {
            if (!TryPrepareDirectory(item.Item2, out var error))
            {
                ShowValidationMessage($"{item.Item1} is not writable.\n\n{item.Item2}\n\n{error}");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The webhook is enforced only while Discord is enabled. A disabled toggle with an invalid URL
    /// passes.
    /// </summary>
    private bool ValidatePreferencesPage()
    {
        if (_discordAlertsBox.Checked && !IsDiscordWebhook(_discordWebhookBox.Text))
        {
            ShowValidationMessage("Discord alerts are enabled, but the webhook URL is missing or invalid.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// decimal.ToInt32 truncates toward zero. The box's own 1..65535 range keeps the value within
    /// these bounds.
    /// </summary>
    private bool ValidateCloudPage()
    {
        var port = decimal.ToInt32(_apiPortBox.Value);
        if (port < 1 || port > 65535)
        {
            ShowValidationMessage("Choose a local API port between 1 and 65535.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Skipped entirely when an Owner exists. Otherwise the username must not be blank, the
    /// password must be at least 8 UTF-16 characters, and the confirmation must match exactly,
    /// including case.
    /// </summary>
    private bool ValidateOwnerPage()
    {
        if (_permissions.HasOwnerUser()) return true;

        if (string.IsNullOrWhiteSpace(_ownerUsernameBox.Text))
        {
            ShowValidationMessage("Enter an Owner username.");
            return false;
        }

        if (_ownerPasswordBox.Text.Length < 8)
        {
            ShowValidationMessage("Owner password must be at least 8 characters.");
            return false;
        }

        if (!_ownerPasswordBox.Text.Equals(_ownerConfirmPasswordBox.Text, StringComparison.Ordinal))
        {
            ShowValidationMessage("Owner passwords do not match.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reruns readiness, then saves. Blocking failures send the user back to the readiness page,
    /// whose ShowPage call posts another run.
    /// </summary>
    private async void Finish_Click(object? sender, EventArgs e)
    {
        if (_busy) return;
        await RunReadinessAsync();
        if (_readinessHasBlockingFailures)
        {
            MessageBox.Show(this,
                "Setup still has one or more failed readiness checks. Return to the affected step and correct them before finishing.",
                "Setup Is Not Ready",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            ShowPage(ReadinessPage);
            return;
        }

        try
        {
            SetBusy(true, "Saving setup...");
            await SaveSetupAsync();
            MessageBox.Show(this,
                "First-run setup is complete. ValnoVik is ready.",
                "Setup Complete",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            SetBusy(false, "Ready.");
            // DialogResult is set before Close so FormClosing skips the exit prompt.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // On failure the form stays open. The finally block clears busy unless Close has
            // already disposed the form.
            MessageBox.Show(this, ex.Message, "Setup Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            if (!IsDisposed) SetBusy(false, "Ready.");
        }
    }

    /// <summary>
    /// Commits the wizard. It creates the folders and the Owner, writes and saves the host
    /// settings, mirrors them into the control-center store, saves resource and alert settings,
    /// marks the state completed, and restarts the runtime services if they are running.
    /// </summary>
    private async Task SaveSetupAsync()
    {
        // GetFullPath resolves relative paths against the current directory. An invalid path
        // throws here and is reported by Finish_Click's catch before anything has been written.
        var steamCmdPath = Path.GetFullPath(_steamCmdPathBox.Text.Trim());
        var serversFolder = Path.GetFullPath(_serversFolderBox.Text.Trim());
        var backupFolder = Path.GetFullPath(_backupFolderBox.Text.Trim());
        var exportFolder = Path.GetFullPath(_exportFolderBox.Text.Trim());

        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(serversFolder);
        Directory.CreateDirectory(backupFolder);
        Directory.CreateDirectory(exportFolder);

        var ownerCreated = false;
        // The Owner is created only when none exists. The username and display name are trimmed,
        // but the password is passed exactly as typed.
        if (!_permissions.HasOwnerUser())
        {
            await _permissions.CreateUserAsync(
                _ownerUsernameBox.Text.Trim(),
                _ownerDisplayNameBox.Text.Trim(),
                _ownerPasswordBox.Text,
                PermissionRole.Owner);
            ownerCreated = true;
        }

        // All of these changes stay in memory until the single _host.SaveAsync call below.
        _host.Settings.SteamCmdPath = steamCmdPath;
        _host.Settings.DefaultServersPath = serversFolder;
        _host.Settings.DefaultBackupPath = backupFolder;
        _host.Settings.DefaultExportPath = exportFolder;
        _host.Settings.StartResourceAlertsOnLaunch = _resourceAlertsLaunchBox.Checked;
        _host.Settings.StartScheduledTasksOnLaunch = _scheduledTasksLaunchBox.Checked;
        _host.Settings.ConfirmStartStopActions = _confirmStartStopBox.Checked;
        _host.Settings.ConfirmDangerousActions = _confirmDangerousBox.Checked;
        _host.Settings.BackupRetentionEnabled = _backupRetentionBox.Checked;
        _host.Settings.BackupRetentionMaxBackupsPerServer = decimal.ToInt32(_backupCountBox.Value);
        _host.Settings.BackupRetentionMaxAgeDays = decimal.ToInt32(_backupAgeBox.Value);
        _host.Settings.ApiEnabled = _enableLocalApiBox.Checked;
        _host.Settings.ApiPort = decimal.ToInt32(_apiPortBox.Value);
        // A token is generated only when the API is enabled and none is stored. An existing token
        // is kept.
        if (_host.Settings.ApiEnabled && string.IsNullOrWhiteSpace(_host.Settings.ApiToken))
        {
            _host.Settings.ApiToken = AppSettings.CreateSecureToken();
            _host.Settings.ApiTokenDecryptionFailed = false;
        }

        // The relay is enabled exactly when the device is already paired, so an unpaired setup
        // leaves it disabled.
        var cloudPaired = _host.Settings.CloudRelay.IsPaired;
        _host.Settings.CloudRelay.Enabled = cloudPaired;
        _host.Settings.FirstRunSetupComplete = true;
        _host.Settings.ControlCenterSettingsMigrated = true;
        // The host is saved first, then the same settings object is written to the control-center
        // store, so both hold identical values.
        await _host.SaveAsync();
        _controlCenterSettings.SaveSettings(_host.Settings);

        // The stored resource settings are read and overlaid with the form's values. The CPU, RAM
        // and disk checks are each forced on, and only the master Enabled flag follows the
        // checkbox.
        var resourceSettings = _resourceAlerts.GetSettings();
        resourceSettings.Enabled = _resourceAlertsEnabledBox.Checked;
        resourceSettings.CpuEnabled = true;
        resourceSettings.CpuThresholdPercent = decimal.ToDouble(_cpuThresholdBox.Value);
        resourceSettings.RamEnabled = true;
        resourceSettings.RamThresholdMb = decimal.ToDouble(_ramThresholdBox.Value);
        resourceSettings.DiskEnabled = true;
        resourceSettings.DiskFreeThresholdGb = decimal.ToDouble(_diskThresholdBox.Value);
        resourceSettings.CheckIntervalSeconds = decimal.ToInt32(_alertIntervalBox.Value);
        _resourceAlerts.SaveSettings(resourceSettings);

        var alertSettings = _alerts.GetSettings();
        alertSettings.DiscordEnabled = _discordAlertsBox.Checked;
        // A blank box keeps the stored URL instead of clearing it.
        if (!string.IsNullOrWhiteSpace(_discordWebhookBox.Text))
            alertSettings.DiscordWebhookUrl = _discordWebhookBox.Text.Trim();
        // Alerts as a whole are enabled if either Discord or the generic webhook is. All four
        // severities are switched on.
        alertSettings.Enabled = alertSettings.DiscordEnabled || alertSettings.GenericWebhookEnabled;
        alertSettings.SendInfo = true;
        alertSettings.SendSuccess = true;
        alertSettings.SendWarnings = true;
        alertSettings.SendCritical = true;
        _alerts.SaveSettings(alertSettings);

        // The state mirrors the committed values so the setup service records what was saved.
        _state.SteamCmdPath = steamCmdPath;
        _state.DefaultServersPath = serversFolder;
        _state.DefaultBackupPath = backupFolder;
        _state.DefaultExportPath = exportFolder;
        _state.EnableResourceAlerts = _resourceAlertsEnabledBox.Checked;
        _state.StartResourceAlertsOnLaunch = _resourceAlertsLaunchBox.Checked;
        _state.StartScheduledTasksOnLaunch = _scheduledTasksLaunchBox.Checked;
        _state.ConfirmStartStopActions = _confirmStartStopBox.Checked;
        _state.ConfirmDangerousActions = _confirmDangerousBox.Checked;
        _state.EnableDiscordAlerts = _discordAlertsBox.Checked;
        _state.EnableLocalApi = _enableLocalApiBox.Checked;
        _state.ConnectCloudRelay = true;
        _state.ControlCenterConfigured = true;
        // True if the Owner was created now or already existed in the permission store.
        _state.OwnerUserCreated = ownerCreated || _permissions.HasOwnerUser();
        _state.AlertsConfigured = !_discordAlertsBox.Checked || IsDiscordWebhook(_discordWebhookBox.Text);
        _state.CloudConfigured = cloudPaired;
        _state.FirstServerAdded = _host.Repository.Servers.Count > 0;
        _state.ReadinessPassed = true;
        _setupService.MarkCompleted(_state);

        // Restarts happen only when the runtime services are already running, so a new port, token
        // or relay flag takes effect without restarting the app.
        if (_host.RuntimeServicesStarted)
        {
            await _host.RestartApiAsync();
            await _host.RestartCloudRelayAsync();
        }
    }

    /// <summary>
    /// After setup has ended, this button just cancels and closes. Otherwise it confirms with the
    /// user, records the skip at step Welcome, flags setup complete in settings and closes with OK.
    /// </summary>
    private async void Skip_Click(object? sender, EventArgs e)
    {
        if (_busy) return;

        if (_openedAfterSetup)
        {
            DialogResult = DialogResult.Cancel;
            Close();
            return;
        }

        var result = MessageBox.Show(this,
            "Continue without completing setup?\n\nThe wizard will not open automatically again, but you can run it from the Control Center at any time. Desktop security will still require an Owner account before the manager opens.",
            "Set Up Later",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        if (result != DialogResult.Yes) return;

        try
        {
            // The step is recorded as Welcome rather than the current page.
            CaptureState(WelcomePage);
            _setupService.MarkSkipped(_state);
            _host.Settings.FirstRunSetupComplete = true;
            await _host.SaveAsync();
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could Not Save Setup State", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Searches for SteamCMD starting from the box's current text. A found path is written to the
    /// box and saved to host settings immediately, before Finish.
    /// </summary>
    private async void FindSteamCmd_Click(object? sender, EventArgs e)
    {
        if (_busy) return;

        try
        {
            SetBusy(true, "Searching for SteamCMD...");
            // Progress<T> captures the UI synchronization context when it is created, so its
            // callbacks update the labels on the UI thread.
            var progress = new Progress<string>(message =>
            {
                _steamCmdStatusLabel.Text = message;
                _statusLabel.Text = message;
            });

            var found = await _steamCmdDiscovery.FindSteamCmdAsync(_steamCmdPathBox.Text, progress);
            // Return still runs finally, which replaces the footer status but leaves the warning
            // in the SteamCMD label.
            if (string.IsNullOrWhiteSpace(found))
            {
                _steamCmdStatusLabel.Text = "SteamCMD was not found. Use Install or Browse.";
                _steamCmdStatusLabel.ForeColor = UiTheme.Warning;
                return;
            }

            _steamCmdPathBox.Text = found;
            _host.Settings.SteamCmdPath = found;
            await _host.SaveAsync();
            RefreshSteamCmdStatus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "SteamCMD Search Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false, "SteamCMD search complete.");
        }
    }

    /// <summary>
    /// Runs the host's SteamCMD installer, then shows whatever SteamCmdPath holds afterwards in the
    /// box and the status label.
    /// </summary>
    private async void InstallSteamCmd_Click(object? sender, EventArgs e)
    {
        if (_busy) return;
        try
        {
            SetBusy(true, "Installing SteamCMD from Valve...");
            _steamCmdStatusLabel.Text = "Downloading and preparing SteamCMD...";
            _steamCmdStatusLabel.ForeColor = UiTheme.Warning;

            // A stored path that no longer exists is blanked before the installer runs.
            if (!File.Exists(_host.Settings.SteamCmdPath))
                _host.Settings.SteamCmdPath = string.Empty;

            await _host.SteamCmd.EnsureInstalledAsync();
            _steamCmdPathBox.Text = _host.Settings.SteamCmdPath;
            RefreshSteamCmdStatus();
            MessageBox.Show(this,
                $"SteamCMD is ready.\n\n{_host.Settings.SteamCmdPath}",
                "SteamCMD Installed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            _steamCmdStatusLabel.Text = "SteamCMD installation failed.";
            _steamCmdStatusLabel.ForeColor = UiTheme.Danger;
            MessageBox.Show(this, ex.Message, "SteamCMD Installation Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false, "Ready.");
        }
    }

    /// <summary>
    /// Picks steamcmd.exe with a file dialog. Only the box and status label change; settings are
    /// written later at Finish.
    /// </summary>
    private void BrowseSteamCmd_Click(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Select steamcmd.exe",
            Filter = "SteamCMD (steamcmd.exe)|steamcmd.exe|Executable files (*.exe)|*.exe|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _steamCmdPathBox.Text = dialog.FileName;
            RefreshSteamCmdStatus();
        }
    }

    /// <summary>
    /// Sends a test message to the trimmed webhook. While busy it returns silently. Otherwise an
    /// invalid URL shows a message and sends nothing.
    /// </summary>
    private async void TestDiscord_Click(object? sender, EventArgs e)
    {
        if (_busy || !IsDiscordWebhook(_discordWebhookBox.Text))
        {
            if (!_busy) ShowValidationMessage("Enter a valid Discord webhook URL before sending a test.");
            return;
        }

        try
        {
            SetBusy(true, "Sending Discord test...");
            _discordStatusLabel.Text = "Sending test message...";
            _discordStatusLabel.ForeColor = UiTheme.Warning;
            await _alerts.TestDiscordWebhookAsync(_discordWebhookBox.Text.Trim());
            _discordStatusLabel.Text = "Discord test delivered successfully.";
            _discordStatusLabel.ForeColor = UiTheme.Success;
        }
        catch (Exception ex)
        {
            _discordStatusLabel.Text = "Discord test failed.";
            _discordStatusLabel.ForeColor = UiTheme.Danger;
            MessageBox.Show(this, ex.Message, "Discord Test Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false, "Ready.");
        }
    }

    /// <summary>
    /// Stores the current API choice in host settings before opening the cloud dialog, so that
    /// dialog sees it. Afterwards the gate and the add and import buttons are refreshed.
    /// </summary>
    private async void OpenCloudSetup_Click(object? sender, EventArgs e) => await UiSafe.RunAsync(this, async () =>
    {
        if (_busy) return;
        _host.Settings.ApiEnabled = _enableLocalApiBox.Checked;
        _host.Settings.ApiPort = decimal.ToInt32(_apiPortBox.Value);
        await _host.SaveAsync();

        using var form = new CloudRemoteAccessForm(_host);
        form.ShowDialog(this);
        RefreshCloudStatus();
    }, "FirstRunSetupWizardForm.OpenCloudSetup_Click", showDialog: true);

    /// <summary>
    /// Evaluates cloud provisioning. When it is not allowed, it shows gate.Reason under gate.Status
    /// as the caption and returns false.
    /// </summary>
    private bool RequireCloudProvisioningForServerCreation()
    {
        var gate = _host.CloudProvisioning.Evaluate();
        if (gate.IsAllowed) return true;

        MessageBox.Show(this,
            "Server creation is locked until Elsatia Cloud is ready." + Environment.NewLine + Environment.NewLine + gate.Reason,
            gate.Status,
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>
    /// Adds a server record through AddServerForm. The default root is the servers box when it is
    /// not blank, otherwise the saved DefaultServersPath. A cancelled dialog or a null Server
    /// changes nothing.
    /// </summary>
    private async void AddFirstServer_Click(object? sender, EventArgs e) => await UiSafe.RunAsync(this, async () =>
    {
        if (_busy || !RequireCloudProvisioningForServerCreation()) return;
        var defaultRoot = string.IsNullOrWhiteSpace(_serversFolderBox.Text)
            ? _host.Settings.DefaultServersPath
            : _serversFolderBox.Text.Trim();

        using var form = new AddServerForm(_host.Profiles.All, defaultRoot, _host.PortConflicts, _host.Repository.Servers);
        if (form.ShowDialog(this) != DialogResult.OK || form.Server is null) return;

        // The record is upserted and saved at once. It does not wait for Finish.
        _host.Repository.UpsertServer(form.Server);
        await _host.SaveAsync();
        RefreshServerList();
    }, "FirstRunSetupWizardForm.AddFirstServer_Click", showDialog: true);

    /// <summary>
    /// Imports a server profile file into the repository. The provisioning gate is checked before
    /// the file dialog opens, and the import root follows the same rule as Add.
    /// </summary>
    private async void ImportFirstServer_Click(object? sender, EventArgs e)
    {
        if (_busy || !RequireCloudProvisioningForServerCreation()) return;
        using var dialog = new OpenFileDialog
        {
            Title = "Import Elsatia Server Profile",
            Filter = "Elsatia server profile (*.json)|*.json|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            SetBusy(true, "Importing server profile...");
            var importRoot = string.IsNullOrWhiteSpace(_serversFolderBox.Text)
                ? _host.Settings.DefaultServersPath
                : _serversFolderBox.Text.Trim();
            var server = await _host.ProfileTransfers.ImportAsync(dialog.FileName, _host.Repository.Servers, importRoot);
            _host.Repository.UpsertServer(server);
            await _host.SaveAsync();
            RefreshServerList();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Profile Import Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false, "Ready.");
        }
    }

    /// <summary>
    /// Wraps RunReadinessAsync for the Run Check Again button.
    /// </summary>
    private async void RunReadiness_Click(object? sender, EventArgs e) => await UiSafe.RunAsync(this, async () => await RunReadinessAsync(),
        "FirstRunSetupWizardForm.RunReadiness_Click", showDialog: true);

    /// <summary>
    /// Builds the list of checks from the current editor values and the host state, then fills the
    /// grid and sets the blocking flag and summary.
    /// </summary>
    private async Task RunReadinessAsync()
    {
        // Also covers a call posted from ShowPage that arrives after the form has been disposed.
        if (_readinessRunning || IsDisposed) return;

        _readinessRunning = true;
        _runReadinessButton.Enabled = false;
        _readinessSummaryLabel.Text = "Running checks...";
        _readinessSummaryLabel.ForeColor = UiTheme.MutedText;
        _readinessList.Items.Clear();

        try
        {
            // Yields back to the UI loop so that the cleared grid and "Running checks..." can
            // paint. The checks that follow run on the UI thread.
            await Task.Yield();
            var checks = new List<ReadinessCheck>();

            var steamCmd = _steamCmdPathBox.Text.Trim();
            var steamCmdOk = File.Exists(steamCmd) && Path.GetFileName(steamCmd).Equals("steamcmd.exe", StringComparison.OrdinalIgnoreCase);
            // A ReadinessCheck holds its name, status, details and whether it blocks. Here, an
            // invalid SteamCMD path both fails and blocks.
            checks.Add(new ReadinessCheck("SteamCMD", steamCmdOk ? "Pass" : "Fail", steamCmdOk ? steamCmd : "A valid steamcmd.exe is required.", !steamCmdOk));

            // All three folder checks block, and writability is tested against the disk on each
            // run.
            AddFolderReadinessCheck(checks, "Server folder", _serversFolderBox.Text, blocking: true);
            AddFolderReadinessCheck(checks, "Backup folder", _backupFolderBox.Text, blocking: true);
            AddFolderReadinessCheck(checks, "Export folder", _exportFolderBox.Text, blocking: true);

            // Uses the raw box text, while ValidateFoldersPage uses the trimmed text.
            var safeServerFolder = ServerPathSafetyService.IsSafeServerRoot(_serversFolderBox.Text, out var safetyReason);
            checks.Add(new ReadinessCheck("Server folder safety", safeServerFolder ? "Pass" : "Fail", safeServerFolder ? "The live server folder is outside protected and synchronized Windows folders." : safetyReason, !safeServerFolder));

            var differentFolders = !ServerPathSafetyService.PathsOverlap(_serversFolderBox.Text, _backupFolderBox.Text)
                                   && !ServerPathSafetyService.PathsOverlap(_serversFolderBox.Text, _exportFolderBox.Text)
                                   && !ServerPathSafetyService.PathsOverlap(_backupFolderBox.Text, _exportFolderBox.Text);
            checks.Add(new ReadinessCheck("Folder separation", differentFolders ? "Pass" : "Fail",
                differentFolders ? "Server, backup, and export folders are separate." : "Server, backup, and export folders must not contain one another.", !differentFolders));

            // Uses the same rules as ValidateOwnerPage: an existing Owner passes, otherwise there
            // must be a username, a password of at least 8 characters and a matching confirmation.
            var ownerReady = _permissions.HasOwnerUser() ||
                             (!string.IsNullOrWhiteSpace(_ownerUsernameBox.Text) &&
                              _ownerPasswordBox.Text.Length >= 8 &&
                              _ownerPasswordBox.Text.Equals(_ownerConfirmPasswordBox.Text, StringComparison.Ordinal));
            checks.Add(new ReadinessCheck("Owner account", ownerReady ? "Pass" : "Fail",
                _permissions.HasOwnerUser() ? "An existing account will be retained."
                : ownerReady ? $"Owner '{_ownerUsernameBox.Text.Trim()}' is ready to create."
                : "Enter matching Owner credentials with an 8-character password.", !ownerReady));

            // Discord disabled gives Info, enabled with a valid URL gives Pass, and enabled with
            // an invalid URL gives a blocking Fail.
            var discordReady = !_discordAlertsBox.Checked || IsDiscordWebhook(_discordWebhookBox.Text);
            checks.Add(new ReadinessCheck("Discord alerts",
                discordReady ? _discordAlertsBox.Checked ? "Pass" : "Info" : "Fail",
                !_discordAlertsBox.Checked ? "Disabled. You can enable Discord later." : discordReady ? "Webhook format is valid." : "The enabled webhook URL is invalid.",
                !discordReady));

            // Cloud pairing never blocks. An unpaired device gives Warning.
            var cloudConfigured = _host.Settings.CloudRelay.IsPaired;
            checks.Add(new ReadinessCheck("Elsatia Cloud", cloudConfigured ? "Pass" : "Warning",
                cloudConfigured ? $"Device paired as {_host.Settings.CloudRelay.DeviceName}." : "Elsatia account sign-in and device pairing are completed after setup. The relay stays disabled until then.", false));

            // Zero loaded game profiles is a blocking Fail.
            checks.Add(new ReadinessCheck("Game profiles", _host.Profiles.All.Count > 0 ? "Pass" : "Fail",
                _host.Profiles.All.Count > 0 ? $"{_host.Profiles.All.Count} game profiles loaded." : "No game profiles were loaded from the Profiles folder.", _host.Profiles.All.Count == 0));

            // Having no server is only Info and does not block.
            checks.Add(new ReadinessCheck("First server", _host.Repository.Servers.Count > 0 ? "Pass" : "Info",
                _host.Repository.Servers.Count > 0 ? $"{_host.Repository.Servers.Count} server record(s) configured." : "No server added yet. This is optional.", false));

            // Always Pass and never blocking. Only the detail text differs with the checkbox.
            checks.Add(new ReadinessCheck("Local API", "Pass",
                _enableLocalApiBox.Checked
                    ? $"Enabled on 127.0.0.1:{decimal.ToInt32(_apiPortBox.Value)} with a DPAPI-protected token. Configure LAN HTTPS after setup."
                    : "Disabled.", false));

            foreach (var check in checks) AddReadinessListItem(check);
            // Warnings count statuses of "Warning", and only the cloud check produces one. For
            // example, an unpaired device with every other check passing gives "Required checks
            // passed with 1 warning(s)".
            _readinessHasBlockingFailures = checks.Any(check => check.BlockingFailure);
            var warnings = checks.Count(check => check.Status.Equals("Warning", StringComparison.OrdinalIgnoreCase));
            if (_readinessHasBlockingFailures)
            {
                _readinessSummaryLabel.Text = "One or more required checks failed. Correct the failed items before finishing setup.";
                _readinessSummaryLabel.ForeColor = UiTheme.Danger;
            }
            else if (warnings > 0)
            {
                _readinessSummaryLabel.Text = $"Required checks passed with {warnings} warning(s). You may finish setup.";
                _readinessSummaryLabel.ForeColor = UiTheme.Warning;
            }
            else
            {
                _readinessSummaryLabel.Text = "All required checks passed. The application is ready.";
                _readinessSummaryLabel.ForeColor = UiTheme.Success;
            }

            // Only the in-memory state changes here. It is persisted on the next SaveProgress or
            // MarkCompleted.
            _state.ReadinessPassed = !_readinessHasBlockingFailures;
        }
        catch (Exception ex)
        {
            // Any exception during the checks counts as a blocking failure.
            _readinessHasBlockingFailures = true;
            _readinessSummaryLabel.Text = "Readiness check failed: " + ex.Message;
            _readinessSummaryLabel.ForeColor = UiTheme.Danger;
        }
        finally
        {
            // The guard is cleared here so later runs can start even after an exception.
            _readinessRunning = false;
            _runReadinessButton.Enabled = true;
        }
    }

    /// <summary>
    /// A blank path fails with "Folder path is blank." Otherwise TryPrepareDirectory decides. A
    /// passing folder shows its full path, and a failing one shows the error text it returned.
    /// </summary>
    private void AddFolderReadinessCheck(List<ReadinessCheck> checks, string name, string path, bool blocking)
    {
        var writable = false;
        var details = "Folder path is blank.";
        if (!string.IsNullOrWhiteSpace(path))
            writable = TryPrepareDirectory(path.Trim(), out details);

        checks.Add(new ReadinessCheck(name, writable ? "Pass" : "Fail",
            writable ? Path.GetFullPath(path.Trim()) : details, blocking && !writable));
    }

    /// <summary>
    /// Colors each row by status. Info and any other status use the normal text color.
    /// </summary>
    private void AddReadinessListItem(ReadinessCheck check)
    {
        var item = new ListViewItem(check.Name);
        item.SubItems.Add(check.Status);
        item.SubItems.Add(check.Details);
        item.ForeColor = check.Status switch
        {
            "Pass" => UiTheme.Success,
            "Warning" => UiTheme.Warning,
            "Fail" => UiTheme.Danger,
            _ => UiTheme.Text
        };
        _readinessList.Items.Add(item);
    }

    /// <summary>
    /// Writes a plain-text summary of the editor values. The webhook itself is never printed, only
    /// whether the box is non-blank.
    /// </summary>
    private void RenderSummary()
    {
        _summaryBox.Clear();
        _summaryBox.AppendText("ValnoVik Setup Summary" + Environment.NewLine);
        _summaryBox.AppendText("=================================" + Environment.NewLine);
        _summaryBox.AppendText(Environment.NewLine);
        _summaryBox.AppendText("Account: Elsatia account sign-in is required after setup." + Environment.NewLine);
        _summaryBox.AppendText("SteamCMD: " + DisplayValue(_steamCmdPathBox.Text) + Environment.NewLine);
        _summaryBox.AppendText("Servers: " + DisplayValue(_serversFolderBox.Text) + Environment.NewLine);
        _summaryBox.AppendText("Backups: " + DisplayValue(_backupFolderBox.Text) + Environment.NewLine);
        _summaryBox.AppendText("Exports: " + DisplayValue(_exportFolderBox.Text) + Environment.NewLine);
        _summaryBox.AppendText(Environment.NewLine);
        _summaryBox.AppendText("Protection and automation" + Environment.NewLine);
        _summaryBox.AppendText("-------------------------" + Environment.NewLine);
        _summaryBox.AppendText($"Backup retention: {_backupRetentionBox.Checked}{Environment.NewLine}");
        _summaryBox.AppendText($"Resource alerts: {_resourceAlertsEnabledBox.Checked}{Environment.NewLine}");
        _summaryBox.AppendText($"Resource alerts on launch: {_resourceAlertsLaunchBox.Checked}{Environment.NewLine}");
        _summaryBox.AppendText($"Scheduled tasks on launch: {_scheduledTasksLaunchBox.Checked}{Environment.NewLine}");
        _summaryBox.AppendText($"Discord alerts: {_discordAlertsBox.Checked}{Environment.NewLine}");
        _summaryBox.AppendText($"Discord webhook stored: {!string.IsNullOrWhiteSpace(_discordWebhookBox.Text)}{Environment.NewLine}");
        _summaryBox.AppendText(Environment.NewLine);
        _summaryBox.AppendText("Access" + Environment.NewLine);
        _summaryBox.AppendText("------" + Environment.NewLine);
        // Counts a non-blank username alone as ready, which is looser than the readiness check.
        _summaryBox.AppendText($"Owner account ready: {_permissions.HasOwnerUser() || !string.IsNullOrWhiteSpace(_ownerUsernameBox.Text)}{Environment.NewLine}");
        _summaryBox.AppendText($"Local API: {_enableLocalApiBox.Checked}{Environment.NewLine}");
        _summaryBox.AppendText($"Cloud paired: {_host.Settings.CloudRelay.IsPaired}{Environment.NewLine}");
        _summaryBox.AppendText(Environment.NewLine);
        _summaryBox.AppendText("Inventory" + Environment.NewLine);
        _summaryBox.AppendText("---------" + Environment.NewLine);
        _summaryBox.AppendText($"Game profiles: {_host.Profiles.All.Count}{Environment.NewLine}");
        _summaryBox.AppendText($"Configured servers: {_host.Repository.Servers.Count}{Environment.NewLine}");
        _summaryBox.AppendText(Environment.NewLine);
        // Shows the result of the last readiness run, which is false until a run succeeds.
        _summaryBox.AppendText($"Readiness passed: {!_readinessHasBlockingFailures}{Environment.NewLine}");
        _summaryBox.AppendText(Environment.NewLine);
        _summaryBox.AppendText("Select Finish Setup to save these settings and open the dashboard." + Environment.NewLine);
    }

    /// <summary>
    /// Copies the non-secret editor values into _state. Passwords, the webhook, retention values
    /// and thresholds are never captured.
    /// </summary>
    private void CaptureState(int currentStep)
    {
        _state.CurrentStep = Math.Clamp(currentStep, WelcomePage, FinishPage);
        _state.SteamCmdPath = _steamCmdPathBox.Text.Trim();
        _state.DefaultServersPath = _serversFolderBox.Text.Trim();
        _state.DefaultBackupPath = _backupFolderBox.Text.Trim();
        _state.DefaultExportPath = _exportFolderBox.Text.Trim();
        _state.EnableResourceAlerts = _resourceAlertsEnabledBox.Checked;
        _state.StartResourceAlertsOnLaunch = _resourceAlertsLaunchBox.Checked;
        _state.StartScheduledTasksOnLaunch = _scheduledTasksLaunchBox.Checked;
        _state.ConfirmStartStopActions = _confirmStartStopBox.Checked;
        _state.ConfirmDangerousActions = _confirmDangerousBox.Checked;
        _state.EnableDiscordAlerts = _discordAlertsBox.Checked;
        _state.EnableLocalApi = _enableLocalApiBox.Checked;
        _state.ConnectCloudRelay = true;
        // Taken from the permission store, not from the form fields.
        _state.OwnerUserCreated = _permissions.HasOwnerUser();
        _state.FirstServerAdded = _host.Repository.Servers.Count > 0;
    }

    /// <summary>
    /// Uses the same existence and file-name test as ValidateFoldersPage and the readiness check.
    /// </summary>
    private void RefreshSteamCmdStatus()
    {
        var path = _steamCmdPathBox.Text.Trim();
        var ready = File.Exists(path) && Path.GetFileName(path).Equals("steamcmd.exe", StringComparison.OrdinalIgnoreCase);
        _steamCmdStatusLabel.Text = ready ? $"Ready: {path}" : "Not ready. Use Find, Browse, or Install.";
        _steamCmdStatusLabel.ForeColor = ready ? UiTheme.Success : UiTheme.Warning;
    }

    /// <summary>
    /// Shows license and relay details when provisioning allows, otherwise "status: reason". It
    /// also enables the add and import buttons only when the gate allows and the form is not busy.
    /// </summary>
    private void RefreshCloudStatus()
    {
        var relay = _host.Settings.CloudRelay;
        _openCloudSetupButton.Enabled = !_busy;
        var gate = _host.CloudProvisioning.Evaluate();
        if (gate.IsAllowed)
        {
            _cloudStatusLabel.Text =
                $"Ready: {_host.Settings.License.CustomerEmail}\n" +
                $"Paired device: {relay.DeviceName}\n" +
                $"Device ID: {relay.DeviceId}\n" +
                $"Devices: {_host.Settings.License.ActiveDevices}/{_host.Settings.License.MaximumDevices}\n" +
                "Relay status: Connected";
            _cloudStatusLabel.ForeColor = UiTheme.Success;
        }
        else
        {
            _cloudStatusLabel.Text = $"{gate.Status}: {gate.Reason}";
            _cloudStatusLabel.ForeColor = UiTheme.Warning;
        }
        _addServerButton.Enabled = !_busy && gate.IsAllowed;
        _importServerButton.Enabled = !_busy && gate.IsAllowed;
    }

    /// <summary>
    /// Rebuilds the list ordered by server name. BeginUpdate and EndUpdate suspend repainting while
    /// the items are replaced.
    /// </summary>
    private void RefreshServerList()
    {
        _serverListBox.BeginUpdate();
        _serverListBox.Items.Clear();
        foreach (var server in _host.Repository.Servers.OrderBy(server => server.Name))
        {
            // The game's display name comes from its profile, falling back to the raw GameId and
            // then to "Unknown game". A null GameId is looked up as an empty string.
            var game = _host.Profiles.Get(server.GameId ?? string.Empty)?.DisplayName ?? server.GameId ?? "Unknown game";
            _serverListBox.Items.Add($"{server.Name}  -  {game}");
        }
        _serverListBox.EndUpdate();
        _serverCountLabel.Text = _host.Repository.Servers.Count == 0
            ? "No server records are configured yet."
            : $"{_host.Repository.Servers.Count} server record(s) configured.";
    }

    /// <summary>
    /// Turns all four Owner fields on or off together.
    /// </summary>
    private void SetOwnerFieldsEnabled(bool enabled)
    {
        _ownerUsernameBox.Enabled = enabled;
        _ownerDisplayNameBox.Enabled = enabled;
        _ownerPasswordBox.Enabled = enabled;
        _ownerConfirmPasswordBox.Enabled = enabled;
    }

    /// <summary>
    /// Applies the busy state to every action control. The add and import buttons also need the
    /// cloud gate, re-evaluated on each call. Run Check Again also stays off while a readiness run
    /// is in progress.
    /// </summary>
    private void SetBusy(bool busy, string status)
    {
        _busy = busy;
        UseWaitCursor = busy;
        _backButton.Enabled = !busy && _pageIndex > WelcomePage;
        _nextButton.Enabled = !busy;
        _finishButton.Enabled = !busy;
        _skipButton.Enabled = !busy;
        _findSteamCmdButton.Enabled = !busy;
        _installSteamCmdButton.Enabled = !busy;
        _testDiscordButton.Enabled = !busy;
        var cloudProvisioned = _host.CloudProvisioning.Evaluate().IsAllowed;
        _addServerButton.Enabled = !busy && cloudProvisioned;
        _importServerButton.Enabled = !busy && cloudProvisioned;
        _openCloudSetupButton.Enabled = !busy;
        _runReadinessButton.Enabled = !busy && !_readinessRunning;
        _statusLabel.Text = status;
    }

    /// <summary>
    /// Busy cancels the close. A close with DialogResult set, or from a wizard reopened after
    /// setup, passes straight through. Any other close saves progress first and then asks, so
    /// progress is saved even if the user stays.
    /// </summary>
    private void FirstRunSetupWizardForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_busy)
        {
            e.Cancel = true;
            return;
        }

        if (DialogResult != DialogResult.None || _openedAfterSetup) return;

        CaptureState(_pageIndex);
        _setupService.SaveProgress(_state);
        var result = MessageBox.Show(this,
            "Exit setup and close ValnoVik?\n\nYour non-secret progress has been saved, and the wizard will resume next time.",
            "Exit Setup",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (result != DialogResult.Yes) e.Cancel = true;
    }

    /// <summary>
    /// Starts the folder dialog at the box's path when that folder exists, otherwise with no
    /// preselected path. Cancel leaves the box unchanged.
    /// </summary>
    private void BrowseFolderInto(TextBox target, string title)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = title,
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(target.Text) ? target.Text : string.Empty
        };
        if (dialog.ShowDialog(this) == DialogResult.OK) target.Text = dialog.SelectedPath;
    }

    private void ShowValidationMessage(string message)
    {
        MessageBox.Show(this, message, "Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Single place where validation and readiness test a folder for writability.
    /// </summary>
    private static bool TryPrepareDirectory(string path, out string error)
    {
        return ServerPathSafetyService.TryPrepareWritableDirectory(path, out error);
    }

    /// <summary>
    /// Single place where validation, readiness, saving and the test button check webhook format.
    /// </summary>
    private static bool IsDiscordWebhook(string value)
    {
        return AlertNotificationService.IsValidDiscordWebhookUrl(value);
    }

    /// <summary>
    /// Page panels scroll, so a stack taller than the page host stays reachable.
    /// </summary>
    private static Panel CreatePage() => new()
    {
        BackColor = UiTheme.Panel,
        AutoScroll = true,
        Padding = new Padding(2)
    };

    /// <summary>
    /// One auto-sizing column docked to the top that holds a page's sections in order.
    /// </summary>
    private static TableLayoutPanel CreateStack() => new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        ColumnCount = 1,
        BackColor = UiTheme.Panel,
        Padding = new Padding(2)
    };

    /// <summary>
    /// Wraps content in a titled group that grows and shrinks with it. The content's Dock and
    /// Margin are overwritten.
    /// </summary>
    private static GroupBox CreateSection(string title, Control content)
    {
        var group = new GroupBox
        {
            Text = title,
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ForeColor = UiTheme.Text,
            BackColor = UiTheme.Panel,
            Padding = new Padding(14, 12, 14, 14),
            Margin = new Padding(0, 0, 0, 14)
        };
        content.Dock = DockStyle.Top;
        content.Margin = new Padding(0);
        group.Controls.Add(content);
        return group;
    }

    /// <summary>
    /// Puts the editor in a stretching first column and each button in its own auto-sized column.
    /// For example, the SteamCMD row with three buttons gets four columns.
    /// </summary>
    private static Control CreateEditorWithButtons(TextBox editor, params Button[] buttons)
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = buttons.Length + 1,
            RowCount = 1,
            BackColor = UiTheme.Panel,
            Margin = new Padding(0)
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var i = 0; i < buttons.Length; i++) panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        editor.Dock = DockStyle.Fill;
        editor.Margin = new Padding(0, 4, 8, 4);
        panel.Controls.Add(editor, 0, 0);
        for (var i = 0; i < buttons.Length; i++)
        {
            buttons[i].Margin = new Padding(4);
            panel.Controls.Add(buttons[i], i + 1, 0);
        }

        return panel;
    }

    /// <summary>
    /// Places a numeric box and its unit label side by side without wrapping.
    /// </summary>
    private static Control CreateNumericWithSuffix(NumericUpDown editor, string suffix)
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = UiTheme.Panel,
            Margin = new Padding(0)
        };
        panel.Controls.Add(editor);
        panel.Controls.Add(new Label
        {
            Text = suffix,
            AutoSize = true,
            ForeColor = UiTheme.MutedText,
            Padding = new Padding(6, 7, 0, 0)
        });
        return panel;
    }

    /// <summary>
    /// Adds an auto-sized row style on each call, puts the caption in column 0 and the editor in
    /// column 1, and overwrites the editor's Margin.
    /// </summary>
    private static void AddFieldRow(TableLayoutPanel table, int row, string label, Control editor)
    {
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var name = new Label
        {
            Text = label,
            ForeColor = UiTheme.MutedText,
            AutoSize = true,
            Margin = new Padding(0, 9, 10, 8)
        };
        editor.Margin = new Padding(0, 3, 0, 3);
        table.Controls.Add(name, 0, row);
        table.Controls.Add(editor, 1, row);
    }

    /// <summary>
    /// Gives text boxes a 520-pixel width that stretches with the cell through left and right
    /// anchoring.
    /// </summary>
    private static void ConfigureTextBox(TextBox box)
    {
        box.Width = 520;
        box.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        UiTheme.StyleTextBox(box);
    }

    /// <summary>
    /// Minimum is set before Maximum, and the value is clamped first, because assigning a Value
    /// outside the range throws. For example, RAM's 4096 already lies within 128..1048576.
    /// </summary>
    private static void ConfigureNumeric(NumericUpDown box, decimal minimum, decimal maximum, decimal value)
    {
        box.Minimum = minimum;
        box.Maximum = maximum;
        box.Value = Math.Clamp(value, minimum, maximum);
        box.Width = 110;
        box.BackColor = UiTheme.InputBackground;
        box.ForeColor = UiTheme.Text;
    }

    private static void ConfigureCheckBox(CheckBox box, string text)
    {
        box.Text = text;
        box.AutoSize = true;
        box.ForeColor = UiTheme.Text;
        box.BackColor = UiTheme.Panel;
        box.Margin = new Padding(0, 6, 0, 6);
    }

    /// <summary>
    /// Creates a new button and configures it with the given text and handler.
    /// </summary>
    private static Button CreateButton(string text, EventHandler onClick, bool primary = false)
    {
        var button = new Button();
        ConfigureButton(button, text, onClick, primary);
        return button;
    }

    /// <summary>
    /// Each call adds another Click handler, so a given button must be configured only once.
    /// </summary>
    private static void ConfigureButton(Button button, string text, EventHandler onClick, bool primary = false)
    {
        button.Text = text;
        button.AutoSize = true;
        button.Margin = new Padding(4);
        button.Click += onClick;
        if (primary) UiTheme.StylePrimaryButton(button);
        else UiTheme.StyleSecondaryButton(button);
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or an empty string when every value is
    /// blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        return string.Empty;
    }

    /// <summary>
    /// Shows "-" for a blank value and the trimmed text otherwise.
    /// </summary>
    private static string DisplayValue(string value) => string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();

    /// <summary>
    /// Converts a stored double into a value within the box's range. A value that decimal cannot
    /// hold, such as NaN or 1e30, makes Convert.ToDecimal throw and becomes minimum, not maximum. A
    /// finite value like 250.7 with range 1..100 clamps to 100.
    /// </summary>
    private static decimal ClampDecimal(double value, decimal minimum, decimal maximum)
    {
        decimal decimalValue;
        try
        {
            decimalValue = Convert.ToDecimal(value);
        }
        catch
        {
            decimalValue = minimum;
        }

        return Math.Clamp(decimalValue, minimum, maximum);
    }

    /// <summary>
    /// One readiness row. Status is "Pass", "Fail", "Warning" or "Info". BlockingFailure is kept
    /// separate from Status, and it alone decides whether setup may finish.
    /// </summary>
    private sealed record ReadinessCheck(string Name, string Status, string Details, bool BlockingFailure);
}

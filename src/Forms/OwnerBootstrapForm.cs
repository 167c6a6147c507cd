using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Creates the first enabled Owner of the local user store. The start cannot sign anyone in to the
/// desktop until one exists, so closing this form without OK ends the start.
/// </summary>
public sealed class OwnerBootstrapForm : ElsatiaForm
{
    private readonly PermissionService _permissions;
    private readonly TextBox _username = new() { Name = "username", Width = 360 };
    private readonly TextBox _displayName = new() { Name = "displayName", Width = 360 };
    private readonly TextBox _password = new() { Name = "password", Width = 360, UseSystemPasswordChar = true };
    private readonly TextBox _confirmPassword = new() { Name = "confirmPassword", Width = 360, UseSystemPasswordChar = true };
    private readonly Button _createButton = new() { Name = "create", Text = "Create Owner", Width = 140, Height = 32 };
    private readonly Label _status = new() { Name = "status", AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = UiTheme.Danger };

    public OwnerBootstrapForm(PermissionService permissions)
    {
        _permissions = permissions;
        Text = "Create the Owner Account";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(460, 420);

        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(16),
            BackColor = UiTheme.Background
        };
        content.Controls.Add(Header("Owner account"));
        content.Controls.Add(Note("This PC has no local Owner yet. The Owner signs in to this desktop and manages the other users and their permissions."));
        content.Controls.Add(Note("Username:"));
        content.Controls.Add(_username);
        content.Controls.Add(Note("Display name (optional):"));
        content.Controls.Add(_displayName);
        content.Controls.Add(Note("Password (at least 8 characters):"));
        content.Controls.Add(_password);
        content.Controls.Add(Note("Confirm password:"));
        content.Controls.Add(_confirmPassword);

        var cancel = new Button { Text = "Cancel", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(_createButton);
        UiTheme.StyleSecondaryButton(cancel);
        _createButton.Click += CreateButton_Click;
        var buttons = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(0, 10, 0, 0) };
        buttons.Controls.AddRange([_createButton, cancel]);
        content.Controls.Add(buttons);
        content.Controls.Add(_status);
        Controls.Add(content);
        AcceptButton = _createButton;
        CancelButton = cancel;
        foreach (var box in new[] { _username, _displayName, _password, _confirmPassword })
        {
            UiTheme.StyleTextBox(box);
        }
    }

    public string CreatedUsername { get; private set; } = string.Empty;

    private async void CreateButton_Click(object? sender, EventArgs e)
    {
        if (!_password.Text.Equals(_confirmPassword.Text, StringComparison.Ordinal))
        {
            _status.Text = "The passwords do not match.";
            return;
        }

        _createButton.Enabled = false;
        try
        {
            var user = await _permissions.CreateUserAsync(_username.Text, _displayName.Text, _password.Text, PermissionRole.Owner);
            CreatedUsername = user.Username;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (InvalidOperationException ex)
        {
            _status.Text = ex.Message;
        }
        finally
        {
            if (!IsDisposed) _createButton.Enabled = true;
        }
    }

    private static Label Header(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = UiTheme.HeaderFont,
        ForeColor = UiTheme.Text,
        Padding = new Padding(0, 4, 0, 4)
    };

    private static Label Note(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(420, 0),
        ForeColor = UiTheme.MutedText,
        Padding = new Padding(0, 6, 0, 2)
    };
}

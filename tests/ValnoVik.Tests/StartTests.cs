/*
 * Drives the start-up forms (owner creation, crash report, feedback and settings) the way a user
 * would. Each test builds a form over a fresh service or settings object, shows it, fills named
 * controls and clicks a button. It then checks the form's DialogResult or visibility together with
 * the state that click left behind. The settings test relies on order: its second form reads the
 * settings the first one saved.
 */
using ValnoVik.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Tests;

/// <summary>
/// The forms of the start, driven through their own buttons on a shown (not modal) window. In the
/// AppHost collection, so no other test drives a window at the same time.
/// </summary>
[Collection("AppHost")]
public class StartTests
{
    [Fact]
    public void OwnerBootstrapCreatesTheOwner()
    {
        // Each test gets its own folder, so users saved by one test never show up in GetUsers or
        // HasAnyUsers of another.
        var permissions = new PermissionService(TestEnvironment.NewFolder("owner"));
        using var form = new OwnerBootstrapForm(permissions);
        form.Show();
        Find<TextBox>(form, "username").Text = "Alice";
        Find<TextBox>(form, "password").Text = "correct horse";
        Find<TextBox>(form, "confirmPassword").Text = "correct horse";
        Find<Button>(form, "create").PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        // The name was typed as "Alice", so the form is expected to keep the lowercased username.
        Assert.Equal("alice", form.CreatedUsername);
        Assert.Equal(PermissionRole.Owner, permissions.GetUsers().Single().Role);
    }

    /// <summary>
    /// A confirmation that differs only in the case of its last letter must count as a mismatch,
    /// and a five-letter password falls under the eight-character minimum.
    /// </summary>
    [Theory]
    [InlineData("correct horse", "correct horsE", "do not match")]
    [InlineData("short", "short", "at least 8")]
    public void OwnerBootstrapRefusesBadPasswordsAndStaysOpen(string password, string confirmation, string message)
    {
        var permissions = new PermissionService(TestEnvironment.NewFolder("owner"));
        using var form = new OwnerBootstrapForm(permissions);
        form.Show();
        Find<TextBox>(form, "username").Text = "alice";
        Find<TextBox>(form, "password").Text = password;
        Find<TextBox>(form, "confirmPassword").Text = confirmation;
        Find<Button>(form, "create").PerformClick();

        // A refused password leaves the form shown with only a status message, and no user is
        // written.
        Assert.True(form.Visible);
        Assert.Contains(message, Find<Label>(form, "status").Text);
        Assert.False(permissions.HasAnyUsers());
    }

    [Fact]
    public void CrashReportFormShowsTheReferenceOfItsZip()
    {
        // CreateCrashReport writes a real zip and returns its path. The form is never shown
        // because the test only reads the reference box.
        var zipPath = CrashReportService.CreateCrashReport(new InvalidOperationException("boom"), "Start test");
        using var form = new CrashReportForm(zipPath, "boom");

        var reference = Find<TextBox>(form, "reference").Text;
        // The reference is "OSM-", eight digits, a dash and six uppercase hex characters, and the
        // zip's file name is that reference plus ".zip".
        Assert.Matches("^OSM-[0-9]{8}-[0-9A-F]{6}$", reference);
        Assert.EndsWith(reference + ".zip", zipPath);
    }

    [Fact]
    public void FeedbackOpensAMailDraftOrSaysWhereToSendIt()
    {
        using var form = new FeedbackForm();
        form.Show();
        var controls = Descendants(form).ToList();
        // The message box is picked as the only multiline text box, and the button is picked by
        // its caption rather than a control name.
        controls.OfType<TextBox>().Single(box => box.Multiline).Text = "The grid is great.";
        controls.OfType<Button>().Single(button => button.Text == "Open Email Draft").PerformClick();

        // With a mail handler (xdg-open) the draft opens and the form closes; without one it says why.
        Assert.True(form.DialogResult == DialogResult.OK ||
            controls.OfType<Label>().Any(label => label.Text.StartsWith("No mail program could be opened") && label.Text.Contains(FeedbackService.FeedbackEmail)));
    }

    [Fact]
    public void SettingsFormEditsInPlaceAndKeepsTheLogonEntryInStep()
    {
        var settings = new AppSettings();
        using (var form = new SettingsForm(settings))
        {
            form.Show();
            // The spaces around the path are there to show that save trims it.
            Find<TextBox>(form, "steamCmdPath").Text = " /opt/steamcmd/steamcmd.exe ";
            Find<CheckBox>(form, "backgroundAgent").Checked = true;
            Find<CheckBox>(form, "startAtLogon").Checked = true;
            Find<ComboBox>(form, "updateChannel").SelectedItem = "beta";
            Find<TextBox>(form, "curseForgeCache").Text = "/srv/cf-cache";
            Find<Button>(form, "save").PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }

        Assert.Equal("/opt/steamcmd/steamcmd.exe", settings.SteamCmdPath);
        Assert.True(settings.BackgroundAgentEnabled && settings.StartWithWindows);
        Assert.Equal("beta", settings.UpdateChannel);
        Assert.Equal("/srv/cf-cache", settings.CurseForgeDownloadCachePath);
        // Saving with both boxes ticked registers the agent at logon, which is checked through
        // BackgroundAgentService rather than the form.
        Assert.True(BackgroundAgentService.IsRegisteredAtLogon());

        // Turning the agent off also takes it out of the logon list.
        using (var form = new SettingsForm(settings))
        {
            form.Show();
            // The same settings object is reused, so the box starts ticked from the first save.
            Assert.True(Find<CheckBox>(form, "startAtLogon").Checked);
            Find<CheckBox>(form, "backgroundAgent").Checked = false;
            Find<Button>(form, "save").PerformClick();
        }

        Assert.False(settings.StartWithWindows);
        Assert.False(BackgroundAgentService.IsRegisteredAtLogon());
    }

    [Fact]
    public void SettingsFormRefusesAnEmptyServersFolder()
    {
        var settings = new AppSettings();
        var serversPath = settings.DefaultServersPath;
        using var form = new SettingsForm(settings);
        form.Show();
        // A blank servers folder blocks the whole save, so the SteamCMD path changed in the same
        // pass must not be kept either.
        Find<TextBox>(form, "serversPath").Text = "  ";
        Find<TextBox>(form, "steamCmdPath").Text = "changed";
        Find<Button>(form, "save").PerformClick();

        Assert.True(form.Visible);
        Assert.Equal(serversPath, settings.DefaultServersPath);
        // A new AppSettings starts with an empty SteamCmdPath, so this shows the typed "changed"
        // was dropped.
        Assert.Equal(string.Empty, settings.SteamCmdPath);
    }
}

/*
 * Runs the account, licence, device, offline grace, recovery and relay jobs of an AppHost built
 * with Initialize(false) against a test web service whose records endpoint returns the codes it
 * sent. Each test builds its own host through NewHost. Tests that need an account session request
 * a code, read it back through RecordsAsync and verify it, then sign out so the shared data folder
 * keeps no session. Relay commands reach the client's private ExecuteCommandAsync through
 * reflection. Settings a test changes by hand, such as the relay device id, are reset in a finally
 * block.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Ixtalio.Security;
using ValnoVik.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Tests;

/// <summary>
/// Account, licence, device, recovery and relay jobs against the cloud stand-in (the web stand-in
/// on https://api.relay.example, whose /__records endpoint returns the codes it "emailed"). Each
/// test builds AppHost without its runtime services and starts behind the licence checks: nothing
/// here writes a licence, token, grace record or setting that passes one.
/// </summary>
[Collection("AppHost")]
public class CloudTests
{
    /// <summary>
    /// Every RecordsAsync call reuses this one client, so no client is created or disposed per
    /// request.
    /// </summary>
    private static readonly HttpClient Stand = new();

    [Fact]
    public async Task SignInWithAnEmailedCodeThenSignOut()
    {
        // Each host is disposed at the end of its test, because every host in the collection works
        // on the same data folder.
        using var host = NewHost();
        var email = NewEmail();

        await host.AccountAuth.RequestLoginCodeAsync(email);
        // The code can only be read back after RequestLoginCodeAsync has run; before that no
        // record matches the address and Last throws.
        var code = await SignInCodeAsync(email);

        // Whichever of the two fixed codes differs from the real one is sent, so the wrong code
        // can never be right by chance; the refusal must also leave no session behind.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => host.AccountAuth.VerifyLoginCodeAsync(email, code == "123456" ? "654321" : "123456"));
        Assert.StartsWith("Elsatia account sign-in failed (HTTP 401)", refused.Message);
        Assert.False(host.Settings.ElsatiaAccount.HasSession);

        var login = await host.AccountAuth.VerifyLoginCodeAsync(email, code);
        Assert.Equal(email, login.CustomerEmail);
        Assert.True(host.Settings.ElsatiaAccount.HasSession);
        Assert.True((await host.AccountAuth.ValidateCurrentSessionDetailedAsync()).IsValid);

        // After logout, both the local session flag and the detailed validation report that no
        // session is left.
        await host.AccountAuth.LogoutAsync();
        Assert.False(host.Settings.ElsatiaAccount.HasSession);
        Assert.True((await host.AccountAuth.ValidateCurrentSessionDetailedAsync()).IsInvalid);
    }

    [Fact]
    public async Task LicenceActivationIsRefusedAndTheGateStaysClosed()
    {
        using var host = NewHost();
        // The account token lets the activation reach the server, so the refusal asserted next is
        // the server's HTTP 403 and not a local failure for lack of a token.
        await SignInAsync(host);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => host.LicenseActivation.ActivateWithAccountAsync(host.AccountAuth.GetAccessToken(), 2));
        Assert.Contains("HTTP 403", refused.Message);
        Assert.Contains("No active ValnoVik licence", refused.Message);
        Assert.False(host.Settings.License.IsActivated);
        // A refused activation still records its outcome in the licence settings; the remote
        // access form later shows this same text on its licence line.
        Assert.Equal("Activation failed", host.Settings.License.LastStatus);

        // With no activation the cloud feature gate stays closed, and its reason is what the
        // locked message for starting a server is built from.
        var gate = host.CloudProvisioning.EvaluateCloudFeature();
        Assert.False(gate.IsAllowed);
        Assert.Equal("License required", gate.Status);
        Assert.StartsWith(FeatureGatePolicy.SubscriptionLockedHeadline,
            FeatureGatePolicy.BuildLockedMessage(AppPermission.StartServer, gate.Reason));
        // A device limit other than two is refused before anything is sent.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => host.LicenseActivation.ActivateWithAccountAsync(host.AccountAuth.GetAccessToken(), 3));

        // Signing out stops the next host in the collection, which reads the same data folder,
        // from finding this session.
        await host.AccountAuth.LogoutAsync();
    }

    [Fact]
    public async Task DeviceRegistrationWithoutALicenceIsRefused()
    {
        using var host = NewHost();

        // There is no account and no licence here, so registration is refused with a hint to
        // activate, and the PC stays unpaired.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => host.CloudRegistration.RegisterDeviceAsync(Environment.MachineName));
        Assert.Contains("Activate the license", refused.Message);
        Assert.False(host.Settings.CloudRelay.IsPaired);

        var validation = await host.CloudRegistration.ValidateCurrentDeviceDetailedAsync();
        Assert.True(validation.IsInvalid);
        // Creating a pairing code is refused here as well; the pairing service is disposed with
        // the test.
        using var pairing = new CloudPairingCodeService(host);
        await Assert.ThrowsAsync<InvalidOperationException>(() => pairing.CreateAsync(string.Empty));
    }

    [Fact]
    public void OfflineGraceIsNotEnteredWithoutAnEarlierValidation()
    {
        using var host = NewHost();

        // Entering grace needs an entitlement left by an earlier online validation, and a fresh
        // host has none, so entry fails with this message.
        Assert.False(host.OfflineGrace.TryEnterOfflineGrace(out var message));
        Assert.Equal("No valid offline grace entitlement is available.", message);
        Assert.False(host.OfflineGrace.IsActive);

        // Without a licence and a registered PC no grace record is issued either.
        host.OfflineGrace.RefreshFromOnlineValidation();
        // The refresh leaves no grace file on disk, so the second entry attempt fails too and
        // provisioning as a whole is not allowed.
        Assert.False(File.Exists(host.Paths.OfflineGraceFile));
        Assert.False(host.OfflineGrace.TryEnterOfflineGrace(out _));
        Assert.False(host.CloudProvisioning.Evaluate().IsAllowed);
    }

    [Fact]
    public async Task RecoveryEmailIsRefusedOnAPcThatIsNotRegistered()
    {
        // Email recovery goes through the PC's device token, which only a licensed registration
        // gives; without it the reset is not offered and the local password stays.
        using var host = NewHost();
        // The users live in a new folder, so this owner and its password belong to this test
        // alone.
        var permissions = new PermissionService(TestEnvironment.NewFolder("recovery"));
        await permissions.CreateUserAsync("owner", "Owner", "Old-password-1", PermissionRole.Owner);
        using var recovery = new DesktopAccountRecoveryService(host, permissions);

        Assert.False((await recovery.SendRecoveryEmailAsync()).Success);
        Assert.False((await recovery.ResetPasswordAsync("owner", "12345678", "New-password-2")).Success);
        // Authenticating with the old password proves that the refused email and the refused reset
        // left the stored credential as it was.
        Assert.True((await permissions.AuthenticateAsync("owner", "Old-password-1")).Success);
    }

    [Fact]
    public async Task RemoteAccessFormShowsTheStateAndPairingIsRefusedWithoutALicence()
    {
        using var host = NewHost();
        await SignInAsync(host);
        // The try/finally signs out even when an assertion inside the form fails.
        try
        {
            // All form work happens inside OnTestThread, and the form is closed and disposed there
            // as well.
            OnTestThread(() =>
            {
                using var form = new CloudRemoteAccessForm(host);
                form.Show();
                Assert.StartsWith("Account: signed in as " + host.Settings.ElsatiaAccount.CustomerEmail, Label(form, "Account:").Text);
                Assert.StartsWith("This PC: not registered", Label(form, "This PC:").Text);
                Assert.StartsWith("Remote management locked: License required", Label(form, "Remote management").Text);

                // The account is signed in but has no licence, so clicking Pair fails on
                // activation; PumpUntil keeps messages flowing until a label in the danger colour
                // shows the error.
                Find<Button>(form, b => b.Text == "Pair this PC").PerformClick();
                var shown = PumpUntil(() => Descendants(form).OfType<Label>().FirstOrDefault(l => l.ForeColor == UiTheme.Danger));

                Assert.Contains("No active ValnoVik licence", shown.Text);
                // Only the licence line changes after the click, to the failed activation; the
                // remote management lock and the unpaired state stay as they were.
                Assert.StartsWith("Licence: Activation failed", Label(form, "Licence:").Text);
                Assert.StartsWith("Remote management locked: License required", Label(form, "Remote management").Text);
                Assert.False(host.Settings.CloudRelay.IsPaired);
                form.Close();
            });
        }
        finally
        {
            await host.AccountAuth.LogoutAsync();
        }
    }

    [Fact]
    public async Task RelayAnswersPingAndRefusesUnsignedDuplicateAndExpiredCommands()
    {
        using var host = NewHost();
        // The relay compares each command's device with this PC's; an id alone passes no check.
        host.Settings.CloudRelay.DeviceId = "relay-" + Guid.NewGuid().ToString("N");
        // The GUID-based id gives this test a device of its own; the finally block clears it
        // because the host's settings sit in the shared data folder.
        var deviceId = host.Settings.CloudRelay.DeviceId;
        try
        {
            // A ping carrying this PC's device id needs no signature and is answered.
            var ping = new CloudRelayCommand { Type = "ping", DeviceId = deviceId };
            var pong = await ExecuteAsync(host, ping);
            Assert.True(pong.Ok, pong.Message);
            Assert.Equal("Pong.", pong.Message);
            // Sending the same command object a second time is refused as a duplicate.
            Assert.Equal("duplicate_command", (await ExecuteAsync(host, ping)).ErrorCode);

            // This command was issued six minutes ago and expired one minute ago, so it is
            // rejected as expired even though its device matches.
            var expired = new CloudRelayCommand { Type = "ping", DeviceId = deviceId, IssuedUtc = DateTimeOffset.UtcNow.AddMinutes(-6), ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1) };
            Assert.Equal("command_expired", (await ExecuteAsync(host, expired)).ErrorCode);
            // A ping addressed to another device id is refused with device_mismatch.
            Assert.Equal("device_mismatch", (await ExecuteAsync(host, new CloudRelayCommand { Type = "ping", DeviceId = "another-pc" })).ErrorCode);

            // Unlike ping, start-server needs a signature, so this command is refused for having
            // none.
            var unsigned = new CloudRelayCommand { Type = "start-server", DeviceId = deviceId, ServerId = "srv-1" };
            var refused = await ExecuteAsync(host, unsigned);
            Assert.False(refused.Ok);
            Assert.Equal("invalid_command_signature", refused.ErrorCode);

            // A key pair the test makes: the verifier takes it where the caller passes keys, and a
            // changed field breaks the signature. The program pins no key, so the relay still refuses.
            var testKey = new CloudRelaySettings();
            // EnsureKeyPair fills a fresh settings object with a new key pair that belongs only to
            // the test.
            DeviceProofService.EnsureKeyPair(testKey);
            var signedCommand = new CloudRelayCommand { Type = "start-server", DeviceId = deviceId, ServerId = "srv-1" };
            // The signature covers the bytes of BuildSigningMessage, handed to SignPayload as
            // UTF-8 text.
            signedCommand.Signature = DeviceProofService.SignPayload(Encoding.UTF8.GetString(signedCommand.BuildSigningMessage()), testKey);
            Assert.True(ElsatiaSignatureVerifier.Verify(signedCommand.BuildSigningMessage(), signedCommand.Signature, [testKey.DevicePublicKey]));
            // Changing ServerId changes the signing message, so the same signature no longer
            // verifies; the next line restores the original value.
            signedCommand.ServerId = "srv-2";
            Assert.False(ElsatiaSignatureVerifier.Verify(signedCommand.BuildSigningMessage(), signedCommand.Signature, [testKey.DevicePublicKey]));
            signedCommand.ServerId = "srv-1";
            // Although the command is validly signed with the test key, the relay still refuses it
            // because that key is not among the keys it checks against.
            Assert.Equal("invalid_command_signature", (await ExecuteAsync(host, signedCommand)).ErrorCode);
        }
        finally
        {
            host.Settings.CloudRelay.DeviceId = string.Empty;
        }
    }

    [Fact]
    public void AMismatchedBundleKeyLeavesThisPcsWorkingDeviceKeyInPlace()
    {
        var device = new CloudRelaySettings();
        DeviceProofService.EnsureKeyPair(device);
        // Snapshot of the working key material, compared after the import.
        var (keyId, publicKey, privateKey) = (device.DeviceKeyId, device.DevicePublicKey, device.ProtectedDevicePrivateKey);
        var other = new CloudRelaySettings();
        DeviceProofService.EnsureKeyPair(other);

        // Imports this PC's own exported private key paired with the other key pair's id and
        // public key, a bundle whose parts do not belong together.
        DeviceProofService.ImportPrivateKeyFromBundle(device, other.DeviceKeyId, other.DevicePublicKey, DeviceProofService.ExportPrivateKeyForBundle(device));

        // The mismatched bundle is dropped, and the key id, the public key and the protected
        // private key are exactly as they were before.
        Assert.Equal((keyId, publicKey, privateKey), (device.DeviceKeyId, device.DevicePublicKey, device.ProtectedDevicePrivateKey));
        // EnsureKeyPair returns false for the kept pair, and a sign-then-verify round trip with it
        // still succeeds.
        Assert.False(DeviceProofService.EnsureKeyPair(device));
        Assert.True(DeviceProofService.VerifyPayload("ping", DeviceProofService.SignPayload("ping", device), device));
    }

    private static AppHost NewHost()
    {
        var host = new AppHost();
        // Every host in these tests comes through here, so all of them start without the runtime
        // services.
        host.Initialize(false);
        return host;
    }

    /// <summary>
    /// Twelve hex characters of a GUID give each test its own address, which lets SignInCodeAsync
    /// pick out this test's code.
    /// </summary>
    private static string NewEmail() => "cloud-" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.com";

    private static async Task SignInAsync(AppHost host)
    {
        var email = NewEmail();
        await host.AccountAuth.RequestLoginCodeAsync(email);
        await host.AccountAuth.VerifyLoginCodeAsync(email, await SignInCodeAsync(email));
    }

    /// <summary>
    /// The address is compared case-insensitively, and the last matching record in the returned
    /// list supplies the code; with no match at all, Last throws InvalidOperationException.
    /// </summary>
    private static async Task<string> SignInCodeAsync(string email) =>
        (await RecordsAsync("signin-code"))
            .Last(r => string.Equals(r.GetProperty("email").GetString(), email, StringComparison.OrdinalIgnoreCase))
            .GetProperty("code").GetString()!;

    private static async Task<List<JsonElement>> RecordsAsync(string kind)
    {
        // The document is disposed when this method returns, so each element is cloned first;
        // elements that were not cloned could no longer be read afterwards.
        using var doc = JsonDocument.Parse(await Stand.GetStringAsync("https://api.relay.example/__records?kind=" + kind));
        return doc.RootElement.EnumerateArray().Select(r => r.Clone()).ToList();
    }

    /// <summary>
    /// Hands one command to the relay client's command handling, as its receive loop does with each
    /// message.
    /// </summary>
    private static Task<CloudRelayCommandResult> ExecuteAsync(AppHost host, CloudRelayCommand command)
    {
        // The method is private, so it is looked up by name; if it were renamed, GetMethod would
        // return null and the call would fail at Invoke.
        var execute = typeof(CloudRelayClient).GetMethod("ExecuteCommandAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // The command is passed with a token that never cancels, and the untyped result is cast
        // back to the typed Task.
        return (Task<CloudRelayCommandResult>)execute.Invoke(host.CloudRelay, [command, CancellationToken.None])!;
    }

    /// <summary>
    /// Returns the first label whose text starts with the prefix, compared ordinally and therefore
    /// case-sensitively.
    /// </summary>
    private static Label Label(Control root, string prefix) => Find<Label>(root, l => l.Text.StartsWith(prefix, StringComparison.Ordinal));
}

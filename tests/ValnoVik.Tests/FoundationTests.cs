/*
 * Checks the app's foundation services one at a time: cron parsing and next-run times, text
 * helpers (token templates, secret redaction, INI and properties files), user accounts with
 * password checks and lockout, and device key pairs that sign and verify payloads. Each test
 * builds its own objects, and any files go into a fresh folder from TestEnvironment.NewFolder, so
 * tests share no state.
 */
using ValnoVik.Models;
using ValnoVik.Services;
using ValnoVik.Services.GameTools;

namespace ValnoVik.Tests;

public class CronScheduleTests
{
    [Fact]
    public void NextRunFollowsTheFiveFields()
    {
        // The five fields are minute, hour, day of month, month and day of week. A weekday range
        // in the last field skips the weekend, so a Saturday start moves on to Monday at 04:30.
        Assert.True(CronSchedule.TryParse("30 4 * * MON-FRI", out var cron, out _));
        // Saturday 2026-12-12 10:00: the next weekday at 04:30 is Monday.
        Assert.Equal(new DateTime(2026, 12, 14, 4, 30, 0), cron!.GetNextOccurrence(new DateTime(2026, 12, 12, 10, 0, 0)));

        // A minute field of 5/15 starts at 5 and steps by 15, giving 5, 20, 35 and 50. Starting
        // exactly at minute 5 returns minute 20, which shows that GetNextOccurrence gives a time
        // strictly after the one it is passed.
        Assert.True(CronSchedule.TryParse("5/15 * * * *", out cron, out _));
        Assert.Equal(new DateTime(2026, 1, 1, 0, 20, 0), cron!.GetNextOccurrence(new DateTime(2026, 1, 1, 0, 5, 0)));
    }

    /// <summary>
    /// Each case fails for a different reason: four fields instead of five, minute 61 out of range,
    /// an unknown name in the month field, and a zero step.
    /// </summary>
    [Theory]
    [InlineData("* * * *")]
    [InlineData("61 * * * *")]
    [InlineData("* * * FOO *")]
    [InlineData("*/0 * * * *")]
    public void MalformedExpressionsAreRefused(string expression)
    {
        // On failure TryParse must leave the schedule null and return a non-empty error, so a
        // caller can show the message without checking for a half-built schedule.
        Assert.False(CronSchedule.TryParse(expression, out var cron, out var error));
        Assert.Null(cron);
        Assert.NotEmpty(error);
    }

    [Fact]
    public void AScheduleThatNeverMatchesHasNoNextRun()
    {
        // February never has a 31st, so the expression parses but has no occurrence, and
        // GetNextOccurrence returns null instead of a time.
        Assert.True(CronSchedule.TryParse("0 0 31 2 *", out var cron, out _));
        Assert.Null(cron!.GetNextOccurrence(new DateTime(2026, 1, 1)));
    }
}

public class TextToolTests
{
    [Fact]
    public void TemplateEngineReplacesKnownTokensAndKeepsUnknownOnes()
    {
        // The dictionary ignores case, which is why the {PORT} token matches the "port" key.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["port"] = "2456", ["name"] = "My World" };
        // Known tokens are replaced, the unknown {missing} stays as written, and braces that hold
        // JSON-like text are left alone, so launch arguments can carry literal braces.
        Assert.Equal("-port 2456 -name \"My World\" {missing} {\"json\": 1}",
            TemplateEngine.Apply("-port {PORT} -name \"{name}\" {missing} {\"json\": 1}", values));
    }

    [Fact]
    public void RedactionHidesSecretsAndKeepsTheRest()
    {
        var text = "url=https://discord.com/api/webhooks/123456/abcdefGHIJ_kl and Authorization: Bearer abcdefgh12345678\n" +
                   "server +sv_setsteamaccount ABCDEF123456 -port 27015\npassword=hunter22";
        // The input mixes a webhook URL, a bearer header, a token after a server account argument
        // and a password assignment. Only the secret values have to disappear: the -port argument
        // on the same line must survive, so redaction does not drop whole lines.
        var redacted = PrivacyRedactionService.Redact(text);
        Assert.DoesNotContain("abcdefGHIJ_kl", redacted);
        Assert.DoesNotContain("abcdefgh12345678", redacted);
        Assert.DoesNotContain("ABCDEF123456", redacted);
        Assert.DoesNotContain("hunter22", redacted);
        Assert.Contains("-port 27015", redacted);
    }

    [Fact]
    public void IniDocumentRoundTripKeepsCommentsAndOtherSections()
    {
        // The input has CRLF endings, a leading comment and two sections. Setting an existing key
        // changes its value, and setting a key that is not in the file adds it under its section.
        var ini = new IniDocument("; header\r\n[ServerSettings]\r\nMaxPlayers=10\r\n[Other]\r\nKey=Value\r\n");
        ini.Set("ServerSettings", "MaxPlayers", "20");
        ini.Set("ServerSettings", "SessionName", "Test");
        var path = Path.Combine(TestEnvironment.NewFolder("ini"), "Game.ini");
        ini.Save(path);

        var loaded = IniDocument.Load(path);
        Assert.Equal("20", loaded.Get("ServerSettings", "MaxPlayers"));
        // Section lookup ignores case, as the lower-case section name shows.
        Assert.Equal("Test", loaded.Get("serversettings", "SessionName"));
        Assert.Equal("Value", loaded.Get("Other", "Key"));
        // The header comment must still be the first text in the saved file.
        Assert.StartsWith("; header", File.ReadAllText(path));
        // Remove returns true when the key existed, and afterwards Get returns null for it.
        Assert.True(loaded.Remove("Other", "Key"));
        Assert.Null(loaded.Get("Other", "Key"));
    }

    [Fact]
    public void PropertiesFileUpdatesInPlaceAndAppendsNewKeys()
    {
        var path = Path.Combine(TestEnvironment.NewFolder("props"), "server.properties");
        File.WriteAllText(path, "#comment\r\nmotd=Hello\r\nmax-players=20\r\n");
        // Keys match without regard to case: MAX-PLAYERS updates the existing max-players line and
        // keeps its spelling, while enable-rcon, which is not in the file, is appended at the end.
        PropertiesFile.Write(path, new Dictionary<string, string> { ["MAX-PLAYERS"] = "5", ["enable-rcon"] = "true" });

        // Write turns CRLF endings into LF and keeps the comment line and the original key order.
        Assert.Equal("#comment\nmotd=Hello\nmax-players=5\nenable-rcon=true\n", File.ReadAllText(path));
        Assert.Equal("5", PropertiesFile.Read(path)["max-players"]);
    }
}

public class PermissionServiceTests
{
    [Fact]
    public async Task PasswordsAreCheckedAndAWeakOneIsRefused()
    {
        // Each service stores its users in a fresh folder, so accounts never leak between tests.
        var permissions = new PermissionService(TestEnvironment.NewFolder("users"));
        // A password that is too short makes CreateUserAsync throw InvalidOperationException, and
        // no user is stored.
        await Assert.ThrowsAsync<InvalidOperationException>(() => permissions.CreateUserAsync("weak", "Weak", "short", PermissionRole.Owner));

        await permissions.CreateUserAsync("owner", "Owner", "correct horse", PermissionRole.Owner);
        Assert.False((await permissions.AuthenticateAsync("owner", "wrong password")).Success);
        // User names match without regard to case, and the Owner role's permissions include
        // ManageUsers.
        var ok = await permissions.AuthenticateAsync("OWNER", "correct horse");
        Assert.True(ok.Success);
        Assert.Contains(AppPermission.ManageUsers, ok.Permissions);
    }

    [Fact]
    public async Task FiveWrongPasswordsLockTheUserForAMinute()
    {
        var permissions = new PermissionService(TestEnvironment.NewFolder("users"));
        await permissions.CreateUserAsync("owner", "Owner", "owner-pass", PermissionRole.Owner);
        await permissions.CreateUserAsync("mod", "Moderator", "moderator-pass", PermissionRole.Moderator);
        // After five failures even the correct password is refused. The refusal carries a message
        // and a RetryAfter above 50 seconds.
        for (var i = 0; i < 5; i++) await permissions.AuthenticateAsync("mod", "nope-nope");

        var locked = await permissions.AuthenticateAsync("mod", "moderator-pass");
        Assert.False(locked.Success);
        Assert.Contains("Too many failed attempts", locked.Message);
        Assert.True(locked.RetryAfter > TimeSpan.FromSeconds(50));
    }
}

public class DeviceProofServiceTests
{
    [Fact]
    public void AKeyPairIsMadeOnceAndItsSignaturesVerify()
    {
        var settings = new CloudRelaySettings();
        // EnsureKeyPair returns true only when it creates a key. A second call on the same
        // settings returns false and keeps the same DeviceKeyId.
        Assert.True(DeviceProofService.EnsureKeyPair(settings));
        var keyId = settings.DeviceKeyId;
        Assert.False(DeviceProofService.EnsureKeyPair(settings));
        Assert.Equal(keyId, settings.DeviceKeyId);

        // The signature is Base64 text that decodes to 64 bytes. It verifies only for the exact
        // payload, so changing one character makes verification fail.
        var signature = DeviceProofService.SignPayload("offline-grace|device-1|2026-12-14", settings);
        Assert.Equal(64, Convert.FromBase64String(signature).Length);
        Assert.True(DeviceProofService.VerifyPayload("offline-grace|device-1|2026-12-14", signature, settings));
        Assert.False(DeviceProofService.VerifyPayload("offline-grace|device-1|2026-12-15", signature, settings));

        // A second settings object gets its own key pair, and the first signature does not verify
        // against it, so verification depends on the key stored in the settings.
        var other = new CloudRelaySettings();
        DeviceProofService.EnsureKeyPair(other);
        Assert.False(DeviceProofService.VerifyPayload("offline-grace|device-1|2026-12-14", signature, other));
    }
}

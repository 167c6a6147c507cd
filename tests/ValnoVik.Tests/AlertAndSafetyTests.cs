using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Tests;

/// <summary>
/// Alerts go to a generic webhook the test listens for on 127.0.0.1 and to Discord, which the web
/// stand-in answers (discord.com resolves to it); its /__records endpoint returns what it recorded.
/// </summary>
public class AlertNotificationTests
{
    private static readonly HttpClient Stand = new();

    [Fact]
    public async Task ServerAlertReachesTheGenericWebhookAndDiscord()
    {
        using var hook = new WebhookCatcher();
        var webhookId = NewWebhookId();
        var alerts = NewService(s =>
        {
            s.GenericWebhookEnabled = true;
            s.GenericWebhookUrl = hook.Url;
            s.DiscordEnabled = true;
            s.DiscordWebhookUrl = $"https://discord.com/api/webhooks/{webhookId}/tok_en-1";
            // Info alerts are off, so the start alert below is dropped on both channels.
            s.SendInfo = false;
        });
        var server = new ServerInstance { Name = "Alpha", GameId = "valheim" };

        // Info is switched off, so only the second alert goes out.
        await alerts.SendServerAlertAsync(server, AlertEventType.ServerStarted, AlertSeverity.Info, "Start completed", "Alpha: Start completed successfully.");
        await alerts.SendServerAlertAsync(server, AlertEventType.CommandFailed, AlertSeverity.Critical, "Start failed", "Alpha: Start failed.", "exit code 3");

        // The catcher stores a body before it answers 200, so the body is already in the list once
        // the send has returned.
        var posted = Assert.Single(hook.Bodies);
        Assert.Equal("CommandFailed", posted.GetProperty("type").GetString());
        Assert.Equal("Critical", posted.GetProperty("severity").GetString());
        Assert.Equal("Alpha", posted.GetProperty("serverName").GetString());
        Assert.Equal("exit code 3", posted.GetProperty("details").GetString());

        // Assert.Single also shows that the Info alert never reached Discord. The details text
        // appears as one of the embed's fields.
        var embed = Assert.Single(await DiscordPostsAsync(webhookId)).GetProperty("payload").GetProperty("embeds")[0];
        Assert.Equal("Start failed", embed.GetProperty("title").GetString());
        Assert.Contains(embed.GetProperty("fields").EnumerateArray(), f => f.GetProperty("value").GetString() == "exit code 3");
    }

    [Fact]
    public async Task DiscordRateLimitIsWaitedOutAndFailuresAreReported()
    {
        var webhookId = NewWebhookId();
        var alerts = NewService(_ => { });
        await Stand.PostAsync("https://discord.com/__control", new StringContent("{\"discord429\": 1, \"retryAfter\": 0.3}"));

        var result = await alerts.TestDiscordWebhookAsync($"https://discord.com/api/webhooks/{webhookId}/token");

        Assert.True(result.Success);
        // The masked URL must hide the token path segment, here the literal "token".
        Assert.DoesNotContain("token", result.MaskedUrl);
        Assert.Single(await DiscordPostsAsync(webhookId));

        // A refused channel is reported and does not keep the others from sending.
        var closedPort = FreePort();
        alerts = NewService(s =>
        {
            s.GenericWebhookEnabled = true;
            s.GenericWebhookUrl = $"http://127.0.0.1:{closedPort}/";
            s.DiscordEnabled = true;
            s.DiscordWebhookUrl = $"https://discord.com/api/webhooks/{webhookId}/token";
        });
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            alerts.SendServerAlertAsync(new ServerInstance { Name = "Beta" }, AlertEventType.BackupFailed, AlertSeverity.Warning, "Backup failed", "Beta: Backup failed."));
        // The error names only the failed channel. The count of 2 (the test post above plus this
        // alert) shows that Discord still received the alert.
        Assert.Contains("Webhook:", error.Message);
        Assert.DoesNotContain("Discord:", error.Message);
        Assert.Equal(2, (await DiscordPostsAsync(webhookId)).Count);
    }

    /// <summary>
    /// The rejected cases cover plain http, a look-alike host ending, an explicit port, a
    /// non-numeric id, a missing token segment, a different API path and empty text.
    /// </summary>
    [Theory]
    [InlineData("https://discord.com/api/webhooks/123456/abc_DEF-9", true)]
    [InlineData("https://discordapp.com/api/webhooks/1/t", true)]
    [InlineData("http://discord.com/api/webhooks/123456/abc", false)]
    [InlineData("https://discord.com.evil.example/api/webhooks/123456/abc", false)]
    [InlineData("https://discord.com:8443/api/webhooks/123456/abc", false)]
    [InlineData("https://discord.com/api/webhooks/notanumber/abc", false)]
    [InlineData("https://discord.com/api/webhooks/123456", false)]
    [InlineData("https://discord.com/api/channels/123456/abc", false)]
    [InlineData("", false)]
    public void OnlyDiscordWebhookUrlsAreAccepted(string url, bool valid)
        => Assert.Equal(valid, AlertNotificationService.IsValidDiscordWebhookUrl(url));

    /// <summary>
    /// Settings are read, changed by the callback and saved before the service is returned, so
    /// every later send sees them.
    /// </summary>
    private static AlertNotificationService NewService(Action<AlertSettings> configure)
    {
        var alerts = new AlertNotificationService(TestEnvironment.NewFolder("alerts"));
        var settings = alerts.GetSettings();
        configure(settings);
        alerts.SaveSettings(settings);
        return alerts;
    }

    /// <summary>
    /// Next's upper bound is exclusive, so ids have 6 to 10 digits and are always numeric, as a
    /// valid webhook URL needs.
    /// </summary>
    private static string NewWebhookId() => new Random().Next(100000, int.MaxValue).ToString();

    private static async Task<List<JsonElement>> DiscordPostsAsync(string webhookId)
    {
        using var doc = JsonDocument.Parse(await Stand.GetStringAsync("https://discord.com/__records?kind=discord"));
        // Clone is needed because the document is disposed when the method returns, and elements
        // of a disposed JsonDocument can't be read.
        return doc.RootElement.EnumerateArray().Where(r => r.GetProperty("webhookId").GetString() == webhookId).Select(r => r.Clone()).ToList();
    }

    internal static int FreePort()
    {
        // Port 0 makes the system choose a free port. Stopping the listener frees that port for
        // the caller, though another process could take it in between.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Collects the JSON bodies posted to it and answers 200.</summary>
    private sealed class WebhookCatcher : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Task _loop;

        public WebhookCatcher()
        {
            // HttpListener prefixes must end with a slash.
            Url = $"http://127.0.0.1:{FreePort()}/hook/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _loop = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // Closing the listener in Dispose makes GetContextAsync throw, which ends the
                    // loop.
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    // The loop runs on a thread pool thread, hence the lock on Bodies. A body that
                    // is not JSON makes Parse throw and ends the loop task.
                    using (var reader = new StreamReader(context.Request.InputStream))
                    using (var doc = JsonDocument.Parse(await reader.ReadToEndAsync()))
                        lock (Bodies) Bodies.Add(doc.RootElement.Clone());
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }
        public List<JsonElement> Bodies { get; } = new();

        public void Dispose() => _listener.Close();
    }
}

public class ServerPathAndAddressRuleTests
{
    [Fact]
    public void UnsafeServerRootsAreRefusedWithAReason()
    {
        var appFolder = AppContext.BaseDirectory;
        // BaseDirectory ends with a separator, so it is trimmed first to get the real parent. The
        // list also covers system folders, the user profile and empty text, each of which must be
        // refused with a reason.
        foreach (var path in new[] { "/", "/usr", "/etc/servers", "/usr/local/games", appFolder, Path.GetDirectoryName(appFolder.TrimEnd('/'))!,
                     Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "" })
        {
            Assert.False(ServerPathSafetyService.IsSafeServerRoot(path, out var reason), path);
            Assert.NotEmpty(reason);
        }

        Assert.True(ServerPathSafetyService.IsSafeServerRoot(TestEnvironment.NewFolder("servers"), out _));
    }

    [Fact]
    public void DeletesAndFileAccessStayInsideTheirFolders()
    {
        var serversRoot = TestEnvironment.NewFolder("servers");
        var server = Path.Combine(serversRoot, "alpha");
        Assert.True(ServerPathSafetyService.IsSafeDeleteTarget(server, serversRoot, out _));
        // The root itself is refused, even when written with a trailing slash, and so is its
        // parent below.
        Assert.False(ServerPathSafetyService.IsSafeDeleteTarget(serversRoot + "/", serversRoot, out var error));
        Assert.Contains("servers root", error);
        Assert.False(ServerPathSafetyService.IsSafeDeleteTarget(Path.GetDirectoryName(serversRoot), serversRoot, out _));

        Assert.True(ServerPathSafetyService.TryResolveInsideServerRoot(server, "cfg\\a.ini", out var full, out _));
        Assert.Equal(Path.Combine(server, "cfg", "a.ini"), full);
        // An absolute path is not refused but placed under the server folder.
        Assert.True(ServerPathSafetyService.TryResolveInsideServerRoot(server, "/etc/passwd", out full, out _));
        Assert.StartsWith(server + "/", full);
        // Backslashes are separators too: MONO_IOMAP would turn them into real ones on access.
        foreach (var escape in new[] { "../beta/x", "..\\beta\\x", "cfg/../../x", ".." })
        {
            // On failure the resolved path is null.
            Assert.False(ServerPathSafetyService.TryResolveInsideServerRoot(server, escape, out full, out error), escape);
            Assert.Null(full);
        }

        Assert.True(ServerPathSafetyService.PathsOverlap(serversRoot, server + "/"));
        // A sibling that merely shares the name prefix does not overlap, so the check compares
        // whole path segments.
        Assert.False(ServerPathSafetyService.PathsOverlap(server, server + "-backups"));
    }

    [Fact]
    public void AddressesMustBeLiteralAndReachable()
    {
        // Blank bind and empty public addresses are accepted; the bind becomes the wildcard
        // address and the public one stays empty.
        Assert.True(ServerNetworkAddressService.TryValidate(" ", "", out var bind, out var @public, out _));
        Assert.Equal(("0.0.0.0", ""), (bind, @public));
        // Host names are refused, and the error quotes the value.
        Assert.False(ServerNetworkAddressService.TryValidate("my-host", "", out _, out _, out var error));
        Assert.Contains("my-host", error);
        // A wildcard bind paired with a loopback public address is refused.
        Assert.False(ServerNetworkAddressService.TryValidate("0.0.0.0", "127.0.0.1", out _, out _, out _));

        Assert.True(ServerNetworkAddressService.IsAssignedLocally("0.0.0.0"));
        Assert.True(ServerNetworkAddressService.IsAssignedLocally("127.0.0.1"));
        Assert.False(ServerNetworkAddressService.IsAssignedLocally("203.0.113.77"));
    }
}

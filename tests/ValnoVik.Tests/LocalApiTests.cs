/*
 * Tests the local HTTP API, its settings form, the remote-app pipe integration and the Fleet
 * Center form. Each host is an AppHost with its own data root and an API on a free loopback port.
 * NewHostAsync creates, saves and optionally starts such a host, and AddServerAsync registers a
 * server and can install it through the configured SteamCMD path. API checks send requests through
 * Client and SendAsync with or without a bearer token. Form checks run inside OnTestThread, find
 * controls by name, click buttons, and wait on label text through PumpUntil.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using ValnoVik.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Tests;

/// <summary>
/// The local API, its settings form, the Elsatia Remote pipe link and the Fleet Center. Each
/// ValnoVik instance is an AppHost with a data root of its own and its API on a free loopback
/// port; servers are Team Fortress 2 servers that the SteamCMD stand-in installs (the game server
/// stand-in under srcds.exe). Behind the licence: the forms are built directly, as MainForm would
/// after its gate.
/// </summary>
public class LocalApiTests
{
    private static readonly string Root = StandInGameServer.RepositoryRoot;

    [Fact]
    public async Task EveryRouteAnswersWithTheTokenAndRefusesWithoutIt()
    {
        // fileManager turns on ApiFileManagerEnabled, which the files routes in the list rely on.
        using var host = await NewHostAsync("api-routes", fileManager: true);
        var server = await AddServerAsync(host, "Alpha");
        using var http = Client(host, host.Settings.ApiToken);
        using var anonymous = Client(host, null);
        // The order of routes matters: start comes before console and restart, files/content is
        // written before it is listed, read and downloaded, and stop comes after the backup.
        string id = server.Id;
        (string Method, string Path, string? Body)[] routes =
        [
            ("GET", "/api/ping", null), ("GET", "/api/servers", null), ("GET", "/api/events?limit=5", null),
            ("GET", "/api/notifications", null), ("GET", "/api/monitoring", null), ("GET", "/api/schedules", null),
            ("GET", $"/api/servers/{id}", null), ("GET", $"/api/servers/{id}/events", null), ("GET", $"/api/servers/{id}/backups", null),
            ("GET", $"/api/servers/{id}/schedules", null), ("POST", $"/api/servers/{id}/update", ""), ("POST", $"/api/servers/{id}/start", ""),
            ("POST", $"/api/servers/{id}/console", "{\"command\":\"say api hello\"}"), ("POST", $"/api/servers/{id}/restart", ""),
            ("GET", $"/api/servers/{id}/console", null), ("POST", $"/api/servers/{id}/backup", ""), ("POST", $"/api/servers/{id}/stop", ""),
            ("POST", $"/api/servers/{id}/files/content", "{\"path\":\"notes.txt\",\"content\":\"from the api\"}"),
            ("GET", $"/api/servers/{id}/files?path=", null), ("GET", $"/api/servers/{id}/files/content?path=notes.txt", null),
            ("GET", $"/api/servers/{id}/files/download?path=notes.txt", null),
        ];

        // The first pass sends no token: every route, including those that change state, must
        // answer 401.
        foreach (var (method, path, body) in routes)
        {
            using var refused = await SendAsync(anonymous, method, path, body);
            Assert.True(HttpStatusCode.Unauthorized == refused.StatusCode, $"{method} {path} without the token: {refused.StatusCode}");
        }

        // Still Stopped after the anonymous pass, so none of the refused start or restart requests
        // ran.
        Assert.Equal(ServerStatus.Stopped, server.Status);
        var answers = new Dictionary<string, string>();
        // The second pass sends the token, in list order, so each route sees the state the
        // previous one left.
        foreach (var (method, path, body) in routes)
        {
            using var response = await SendAsync(http, method, path, body);
            answers[method + " " + path] = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {response.StatusCode} {answers[method + " " + path]}");
        }

        // Matching a space after the colon depends on the API writing indented JSON.
        Assert.Contains("\"ok\": true", answers["GET /api/ping"]);
        Assert.Contains("\"name\": \"Alpha\"", answers["GET /api/servers"]);
        // totalServers is compared as a quoted string, not as a number.
        Assert.Contains("\"totalServers\": \"1\"", answers["GET /api/monitoring"]);
        Assert.Contains("api hello", answers[$"GET /api/servers/{id}/console"]);
        Assert.Contains(".zip", answers[$"POST /api/servers/{id}/backup"]);
        Assert.Equal("from the api", answers[$"GET /api/servers/{id}/files/download?path=notes.txt"]);
        Assert.Contains("notes.txt", answers[$"GET /api/servers/{id}/files?path="]);
        // Stopped again because the stop route was the last state change.
        Assert.Equal(ServerStatus.Stopped, server.Status);
        // The backup route answers with a backupPath that must name an existing file.
        var backupPath = JsonDocument.Parse(answers[$"POST /api/servers/{id}/backup"]).RootElement.GetProperty("backupPath").GetString();
        Assert.True(File.Exists(backupPath));

        // A schedule made through the API is listed, toggled and deleted through it.
        using var created = await SendAsync(http, "POST", $"/api/servers/{id}/schedules", "{\"name\":\"Nightly\",\"type\":\"Restart\",\"timeOfDay\":\"04:30\",\"daysOfWeek\":[\"Monday\"]}");
        // Creation answers 201 Created with the new schedule's id in the body, which the toggle
        // and delete routes then use.
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var scheduleId = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString();
        using var toggled = await SendAsync(http, "POST", $"/api/schedules/{scheduleId}/toggle", "{\"enabled\":false}");
        Assert.Contains("\"enabled\": false", await toggled.Content.ReadAsStringAsync());
        // Deleting a schedule also needs the token.
        using var refusedDelete = await SendAsync(anonymous, "DELETE", $"/api/schedules/{scheduleId}", null);
        Assert.Equal(HttpStatusCode.Unauthorized, refusedDelete.StatusCode);
        using var deleted = await SendAsync(http, "DELETE", $"/api/schedules/{scheduleId}", null);
        Assert.True(deleted.IsSuccessStatusCode);
        Assert.Empty(host.Schedules.ListSchedules());
    }

    [Fact]
    public async Task WrongTokenIsRefusedAndABusyServerAnswers409()
    {
        using var host = await NewHostAsync("api-busy");
        var server = await AddServerAsync(host, "Bravo");
        // Dropping the first character and appending 0 keeps the length but changes the value, so
        // a token of the right shape is still refused.
        using var wrong = Client(host, host.Settings.ApiToken.Substring(1) + "0");
        using var http = Client(host, host.Settings.ApiToken);
        Assert.Equal(HttpStatusCode.Unauthorized, (await wrong.GetAsync("/api/servers")).StatusCode);
        // The token is also accepted in the X-Elsatia-Token header instead of Authorization.
        var viaHeader = new HttpRequestMessage(HttpMethod.Get, "/api/ping");
        viaHeader.Headers.Add("X-Elsatia-Token", host.Settings.ApiToken);
        Assert.Equal(HttpStatusCode.OK, (await Client(host, null).SendAsync(viaHeader)).StatusCode);

        // The operation holds the server busy until hold completes, so the start request sent
        // meanwhile gets 409.
        var hold = new TaskCompletionSource<bool>();
        var holding = host.Operations.RunAsync(server, "Test hold", _ => hold.Task);
        using var busy = await http.PostAsync($"/api/servers/{server.Id}/start", new StringContent(""));
        // Released only after the 409 arrives, then awaited so the operation ends before the host
        // is disposed.
        hold.SetResult(true);
        await holding;

        Assert.Equal(HttpStatusCode.Conflict, busy.StatusCode);
        var body = JsonDocument.Parse(await busy.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("Server busy", body.GetProperty("error").GetString());
        Assert.Equal("Test hold", body.GetProperty("operationName").GetString());
        // The refused start left the status unchanged.
        Assert.Equal(ServerStatus.Stopped, server.Status);
    }

    [Fact]
    public async Task CorsLetsOnlyListedOriginsThrough()
    {
        // The allowed list has a space after the comma and a trailing slash. The requests below
        // show both are tolerated.
        using var host = await NewHostAsync("api-cors", cors: "https://dash.example:8443, http://localhost:3000/");
        using var http = Client(host, host.Settings.ApiToken);

        async Task<HttpResponseMessage> From(string origin, HttpMethod method, string? requestMethod = null, string? requestHeaders = null)
        {
            var request = new HttpRequestMessage(method, "/api/ping");
            request.Headers.Add("Origin", origin);
            if (requestMethod != null) request.Headers.Add("Access-Control-Request-Method", requestMethod);
            if (requestHeaders != null) request.Headers.Add("Access-Control-Request-Headers", requestHeaders);
            return await http.SendAsync(request);
        }

        // An uppercase host still matches, and the allow-origin header echoes the origin exactly
        // as it was sent.
        var allowed = await From("https://DASH.example:8443", HttpMethod.Get);
        Assert.Equal(HttpStatusCode.OK, allowed.StatusCode);
        Assert.Equal("https://DASH.example:8443", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
        var foreign = await From("https://evil.example", HttpMethod.Get);
        Assert.Equal(HttpStatusCode.Forbidden, foreign.StatusCode);
        Assert.Contains("Origin not allowed", await foreign.Content.ReadAsStringAsync());
        Assert.False(foreign.Headers.Contains("Access-Control-Allow-Origin"));
        // An origin that begins with an allowed one but continues with a longer host is refused,
        // so matching is exact, not by prefix.
        Assert.Equal(HttpStatusCode.Forbidden, (await From("http://localhost:3000.evil.example", HttpMethod.Get)).StatusCode);

        // A preflight for POST with Authorization and Content-Type answers 204. A preflight for
        // PUT, or for X-Custom with GET, answers 403.
        Assert.Equal(HttpStatusCode.NoContent, (await From("http://localhost:3000", HttpMethod.Options, "POST", "authorization, content-type")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await From("http://localhost:3000", HttpMethod.Options, "PUT")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await From("http://localhost:3000", HttpMethod.Options, "GET", "X-Custom")).StatusCode);
    }

    [Theory]
    [InlineData("0.0.0.0", false, "every network interface")]
    [InlineData("::", false, "every network interface")]
    [InlineData("8.8.8.8", true, "not a loopback or private LAN address")]
    [InlineData("my-server.lan", false, "is not an IP address")]
    [InlineData("192.168.1.50", false, "Refusing to serve the API over plain HTTP")]
    public async Task UnsafeBindIsRefusedBeforeListening(string bindAddress, bool allowInsecureLan, string reason)
    {
        using var host = await NewHostAsync("api-bind", start: false);
        host.Settings.ApiBindAddress = bindAddress;
        host.Settings.ApiAllowInsecureLan = allowInsecureLan;

        // StartAsync checks the bind settings and throws before listening, so IsRunning stays
        // false.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Api.StartAsync(host.Settings));

        Assert.Contains(reason, refused.Message);
        Assert.False(host.Api.IsRunning);
    }

    [Fact]
    public async Task HttpsNeedsAnInstalledCertificateForTheBindAddress()
    {
        using var host = await NewHostAsync("api-tls", start: false);
        // With TLS on, a missing thumbprint fails first. A forty-character thumbprint that matches
        // no installed certificate fails with a different message.
        host.Settings.ApiUseTls = true;
        Assert.Contains("no certificate thumbprint", (await Assert.ThrowsAsync<InvalidOperationException>(() => host.Api.StartAsync(host.Settings))).Message);
        host.Settings.ApiCertificateThumbprint = new string('A', 40);
        Assert.Contains("certificate cannot be used", (await Assert.ThrowsAsync<InvalidOperationException>(() => host.Api.StartAsync(host.Settings))).Message);
        Assert.False(host.Api.IsRunning);
    }

    [Fact]
    public async Task SettingsFormSavesAndRestartsTheApiOnTheNewPort()
    {
        using var host = await NewHostAsync("api-settings");
        // The old port is kept to show afterwards that nothing listens there any more.
        int oldPort = host.Settings.ApiPort, newPort = StandInGameServer.FreePort();
        OnTestThread(() =>
        {
            using var form = new RemoteApiSettingsForm(host);
            form.Show();
            // An every-interface bind is rejected on save, and the stored setting stays at
            // loopback.
            Find<TextBox>(form, "bindAddress").Text = "0.0.0.0";
            Click(form, "save");
            Assert.StartsWith("Binding the API to every network interface is not allowed.", WaitStatus(form, "interface"));
            Assert.Equal("127.0.0.1", host.Settings.ApiBindAddress);

            Find<TextBox>(form, "bindAddress").Text = "127.0.0.1";
            Find<NumericUpDown>(form, "port").Value = newPort;
            Find<TextBox>(form, "token").Text = "fleet-token-0123456789";
            Click(form, "save");
            // A valid save stores the port and token and restarts the API on the new port, as the
            // status text confirms.
            Assert.Equal($"Saved. The local API is running on http://127.0.0.1:{newPort}.", WaitStatus(form, "Saved"));
            form.Close();
        });

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{newPort}") };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "fleet-token-0123456789");
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/api/ping")).StatusCode);
        // Connecting to the old port now fails, so the previous listener was shut down.
        await Assert.ThrowsAsync<HttpRequestException>(() => new HttpClient().GetAsync($"http://127.0.0.1:{oldPort}/api/ping"));
        // A second repository loaded from disk shows the settings were written. The token reads
        // back intact, yet the raw settings file does not contain it in plain text.
        var saved = new JsonRepository(host.Paths);
        saved.Load();
        Assert.Equal(newPort, saved.Settings.ApiPort);
        Assert.Equal("fleet-token-0123456789", saved.Settings.ApiToken);
        Assert.DoesNotContain("fleet-token-0123456789", File.ReadAllText(host.Paths.SettingsFile));
    }

    [Fact]
    public async Task ConnectTicketAndIntegrationFormTalkToTheRemoteApp()
    {
        using var host = await NewHostAsync("api-remote");
        // Starts the Python script that serves the integration pipe and stops it when disposed.
        using var app = RemoteAppStandIn.Start();
        using var http = Client(host, host.Settings.ApiToken);

        var requestId = Guid.NewGuid();
        var ticketRequest = new HttpRequestMessage(HttpMethod.Post, "/api/remote/elsatia-remote/connect-ticket")
        {
            Content = new StringContent(JsonSerializer.Serialize(new
            {
                connectionRequestId = requestId.ToString(),
                requesterDeviceId = "device-0001-fleet",
                requesterName = "Fleet desk",
                serverName = "Alpha",
                requestedUtc = DateTimeOffset.UtcNow
            }), Encoding.UTF8, "application/json")
        };
        // The ticket reply carries a six-digit ticket, the request id in its 32-digit form without
        // dashes, and an expiry in the future.
        ticketRequest.Headers.Add("X-Elsatia-Fleet-Client", "Fleet desk PC");
        using var ticket = await http.SendAsync(ticketRequest);
        var body = JsonDocument.Parse(await ticket.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(HttpStatusCode.OK, ticket.StatusCode);
        Assert.Matches("^[0-9]{6}$", body.GetProperty("connectionTicket").GetString());
        Assert.Equal(requestId.ToString("N"), body.GetProperty("connectionRequestId").GetString());
        Assert.True(body.GetProperty("expiresUtc").GetDateTimeOffset() > DateTimeOffset.UtcNow);

        var stale = new HttpRequestMessage(HttpMethod.Post, "/api/remote/elsatia-remote/connect-ticket")
        {
            Content = new StringContent(JsonSerializer.Serialize(new
            {
                connectionRequestId = Guid.NewGuid().ToString(), requesterDeviceId = "device-0001-fleet", requestedUtc = DateTimeOffset.UtcNow.AddMinutes(-5)
            }), Encoding.UTF8, "application/json")
        };
        stale.Headers.Add("X-Elsatia-Fleet-Client", "Fleet desk PC");
        // A request time five minutes in the past is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.SendAsync(stale)).StatusCode);

        // What the release feed (the web stand-in's api3.vendor.example) says of the running 1.8.4.
        var release = ElsatiaRemoteFeedService.Describe(await ElsatiaRemoteFeedService.FetchAsync(SharedHttp.Api), "1.8.4");
        OnTestThread(() =>
        {
            using var form = new ElsatiaRemoteIntegrationForm(host);
            form.Show();
            // The state label starts empty and is filled asynchronously, so the wait returns once
            // it has any text.
            PumpUntil(() => Find<Label>(form, "state").Text is { Length: > 0 } t ? t : null);
            Assert.Equal("Elsatia Remote 1.8.4: Sharing", Find<Label>(form, "state").Text);
            Assert.Contains("one-click approval pending", Find<Label>(form, "details").Text);
            Assert.Equal(release, PumpUntil(() => Find<Label>(form, "release").Text is var r && !r.StartsWith("Checking") ? r : null));

            // Four digits are refused with a prompt for six. Six digits with a space are accepted
            // and echoed as typed.
            Find<TextBox>(form, "accessCode").Text = "12 34";
            Click(form, "connect");
            Assert.Equal("Enter the six-digit Elsatia Remote access code from the target computer.", WaitStatus(form, "six-digit"));

            Find<TextBox>(form, "accessCode").Text = "123 456";
            Find<TextBox>(form, "targetName").Text = "Rack 2";
            Click(form, "connect");
            Assert.Equal("Connecting to Rack 2 with code 123 456.", WaitStatus(form, "Connecting"));
            Assert.Equal("Elsatia Remote 1.8.4: Connected", Find<Label>(form, "state").Text);

            Click(form, "disconnect");
            Assert.Equal("Disconnected.", WaitStatus(form, "Disconnected"));
            form.Close();
        });
    }

    [Fact]
    public async Task IntegrationFormWithNoRemoteAppSaysSo()
    {
        using var host = await NewHostAsync("api-remote-none", start: false);
        OnTestThread(() =>
        {
            using var form = new ElsatiaRemoteIntegrationForm(host);
            form.Show();
            // With nothing serving the pipe the form reports not installed, and Share then says
            // the component is missing.
            Assert.Equal("Elsatia Remote is not installed.", WaitStatus(form, "Elsatia Remote"));
            Assert.Equal("Elsatia Remote: Not installed", Find<Label>(form, "state").Text);

            Click(form, "share");
            Assert.Equal(
                "The Elsatia Remote component was not found. Reinstall the unified Elsatia Server Tools bundle or install Elsatia Remote 1.8.4.",
                WaitStatus(form, "component was not found"));
            form.Close();
        });
    }

    [Fact]
    public async Task FleetCenterAddsANodeControlsItsServerAndRemovesIt()
    {
        using var node = await NewHostAsync("fleet-node");
        // The node installs its server through the SteamCMD path set in NewHostAsync. The
        // controller never starts its own API.
        var server = await AddServerAsync(node, "Node server", install: true);
        using var controller = await NewHostAsync("fleet-controller", start: false);
        var session = await OwnerSessionAsync();
        // With confirmations off, the Start and Stop clicks act without a dialog.
        controller.Settings.ConfirmStartStopActions = false;
        controller.Settings.ConfirmDangerousActions = false;

        OnTestThread(() =>
        {
            using var form = new FleetCenterForm(controller, session);
            form.Show();
            var nodes = Find<DataGridView>(form, "nodes");
            // The node grid starts with the single row for this computer.
            PumpUntil(() => nodes.Rows.Count == 1 ? nodes : null);
            Assert.Equal("This computer", nodes.Rows[0].Cells["Name"].Value);

            Find<TextBox>(form, "nodeName").Text = "Rack 2";
            // The URL is typed with a trailing slash, and the Address column shows it without one,
            // so it is normalized on save.
            Find<TextBox>(form, "nodeUrl").Text = $"http://127.0.0.1:{node.Settings.ApiPort}/";
            Find<TextBox>(form, "nodeToken").Text = node.Settings.ApiToken;
            Click(form, "saveNode");
            var row = PumpUntil(() => nodes.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells["Name"].Value == "Rack 2" && (string)r.Cells["Status"].Value == "Online"));
            Assert.Equal($"http://127.0.0.1:{node.Settings.ApiPort}", row.Cells["Address"].Value);
            Assert.Equal("0 running / 1 total", row.Cells["Servers"].Value);
            var definition = controller.FleetCenter.GetNodes().Single();
            // The node's token is kept, but not as plain text in the fleet nodes file.
            Assert.DoesNotContain(node.Settings.ApiToken, File.ReadAllText(controller.Paths.FleetNodesFile));

            // Selecting the node row fills the servers grid with that node's servers.
            nodes.ClearSelection();
            row.Selected = true;
            var servers = Find<DataGridView>(form, "servers");
            Assert.Equal("Node server", servers.Rows[0].Cells["Name"].Value);
            servers.Rows[0].Selected = true;
            Click(form, "start");
            // Start goes through the node's API. The status line reports the server status the
            // node answered with, and the node's own process service confirms the server runs.
            Assert.StartsWith("Start sent to Rack 2. Server status: Running.", WaitFor(form, "status", "Start sent"));
            Assert.True(node.Processes.IsRunning(server.Id));
            Assert.Equal("Running", PumpUntil(() => Find<DataGridView>(form, "servers").Rows.Cast<DataGridViewRow>().FirstOrDefault())!.Cells["Status"].Value);

            Find<DataGridView>(form, "servers").Rows[0].Selected = true;
            Click(form, "stop");
            Assert.StartsWith("Stop sent to Rack 2. Server status: Stopped.", WaitFor(form, "status", "Stop sent"));
            Assert.False(node.Processes.IsRunning(server.Id));

            // Removing the node leaves only this computer in the grid, empties the saved node
            // list, and logs an event naming the node and its address.
            Click(form, "removeNode");
            PumpUntil(() => nodes.Rows.Count == 1 ? nodes : null);
            Assert.Empty(controller.FleetCenter.GetNodes());
            Assert.Contains(controller.Events.ReadRecent(20), e => e.Message == $"Fleet computer Rack 2 (http://127.0.0.1:{node.Settings.ApiPort}) removed.");
            form.Close();
        });
    }

    [Fact]
    public async Task FleetNodeWithAWrongTokenShowsTheRefusal()
    {
        using var node = await NewHostAsync("fleet-node-token");
        using var controller = await NewHostAsync("fleet-controller-token", start: false);
        var session = await OwnerSessionAsync();

        OnTestThread(() =>
        {
            using var form = new FleetCenterForm(controller, session);
            form.Show();
            Find<TextBox>(form, "nodeName").Text = "Rack 3";
            Find<TextBox>(form, "nodeUrl").Text = $"http://127.0.0.1:{node.Settings.ApiPort}";
            // With a wrong token the node answers 401. The row is still added, marked Unauthorized
            // with the refusal text in its Error cell, and no servers are listed.
            Find<TextBox>(form, "nodeToken").Text = "not-the-token";
            Click(form, "saveNode");
            var nodes = Find<DataGridView>(form, "nodes");
            const string refusal = "Rack 3 refused the API token (401 Unauthorized). Check the token in that computer's Remote API settings.";
            Assert.Equal(refusal, WaitFor(form, "nodeError", "refused"));
            var row = nodes.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Name"].Value == "Rack 3");
            Assert.Equal("Unauthorized", row.Cells["Status"].Value);
            Assert.Equal(refusal, row.Cells["Error"].Value);
            Assert.Empty(Find<DataGridView>(form, "servers").Rows.Cast<DataGridViewRow>());

            // Plain HTTP to another computer is refused unless the node allows it.
            Click(form, "newNode");
            Find<TextBox>(form, "nodeName").Text = "Rack 4";
            Find<TextBox>(form, "nodeUrl").Text = "http://192.168.1.40:5179";
            Find<TextBox>(form, "nodeToken").Text = "token";
            Click(form, "saveNode");
            // The refusal happens on save, so the saved node count stays at one.
            Assert.StartsWith("Plain HTTP would send that computer's API token unencrypted.", Find<Label>(form, "nodeError").Text);
            Assert.Single(controller.FleetCenter.GetNodes());
            form.Close();
        });
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>
    /// A ValnoVik instance with a data root of its own (AppHost.Paths is get-only, so the field
    /// behind it is set before Initialize), built without its runtime services; its API listens
    /// on a free loopback port with a fresh token.
    /// </summary>
    private static async Task<AppHost> NewHostAsync(string name, bool start = true, bool fileManager = false, string? cors = null)
    {
        var host = new AppHost();
        // GetField returns null when no such field exists, so the ! turns a missing field into an
        // exception at this line. The value has to be set before Initialize builds the services on
        // these paths.
        typeof(AppHost).GetField("<Paths>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(host, new AppPaths(TestEnvironment.NewFolder(name)));
        host.Initialize(false);
        host.Settings.SteamCmdPath = Path.Combine(Root, "stubs", "steamcmd", "steamcmd.exe");
        host.Settings.DefaultBackupPath = Path.Combine(host.DataRoot, "Backups");
        host.Settings.ApiEnabled = true;
        host.Settings.ApiBindAddress = "127.0.0.1";
        // A free port and a fresh token for each host let several hosts run side by side, as the
        // fleet tests need.
        host.Settings.ApiPort = StandInGameServer.FreePort();
        host.Settings.ApiToken = AppSettings.CreateSecureToken();
        host.Settings.ApiFileManagerEnabled = fileManager;
        host.Settings.ApiCorsEnabled = cors != null;
        host.Settings.ApiAllowedOrigins = cors ?? string.Empty;
        // Saved before the optional start, so the settings file on disk matches what the API runs
        // with.
        await host.SaveAsync();
        if (start) await host.RestartApiAsync();
        return host;
    }

    private static async Task<ServerInstance> AddServerAsync(AppHost host, string name, bool install = false)
    {
        var server = new ServerInstance
        {
            GameId = "team-fortress-2",
            Name = name,
            InstallPath = Path.Combine(host.DataRoot, "Servers", name.Replace(' ', '-')),
            Ports = new(StringComparer.OrdinalIgnoreCase) { ["gamePort"] = StandInGameServer.FreePort() },
            Settings = new(StringComparer.OrdinalIgnoreCase) { ["bindIp"] = "127.0.0.1", ["maxPlayers"] = "12", ["mapName"] = "ctf_2fort" },
        };
        host.Repository.UpsertServer(server);
        await host.SaveAsync();
        if (install)
            await host.GameInstaller.InstallOrUpdateAsync(server, host.Profiles.Get(server.GameId)!, true, CancellationToken.None);
        return server;
    }

    private static async Task<DesktopSessionService> OwnerSessionAsync()
    {
        var permissions = new PermissionService(TestEnvironment.NewFolder("fleet-users"));
        // A trusted sign-in of a freshly created Owner gives the forms an owner session without a
        // password prompt.
        var owner = await permissions.CreateUserAsync("owner", "Owner", "correct horse battery", PermissionRole.Owner);
        var session = new DesktopSessionService(permissions);
        Assert.True(session.TrySignInTrustedUser(owner.Id));
        return session;
    }

    private static HttpClient Client(AppHost host, string? token)
    {
        // The base URL is built from the settings, so it follows the bind address and port. The
        // 120-second timeout leaves room for slower routes such as update and backup.
        var client = new HttpClient { BaseAddress = new Uri(LocalApiSecurityService.BuildBaseUrl(host.Settings)), Timeout = TimeSpan.FromSeconds(120) };
        if (token != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    private static Task<HttpResponseMessage> SendAsync(HttpClient client, string method, string path, string? body)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), path);
        // Only a non-null body gets content, so an empty string still sends an empty JSON body
        // while null sends none.
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        return client.SendAsync(request);
    }

    private static string WaitStatus(Form form, string text) => WaitFor(form, "status", text);

    /// <summary>
    /// Waits until the named label contains the text, then returns the label's full text.
    /// </summary>
    private static string WaitFor(Form form, string label, string text) =>
        PumpUntil(() => Find<Label>(form, label).Text is var t && t.Contains(text) ? t : null);

    /// <summary>
    /// PerformClick raises Click only when the button can be selected, so clicking a disabled
    /// button does nothing.
    /// </summary>
    private static void Click(Control form, string name) => Find<Button>(form, name).PerformClick();

    /// <summary>stubs/elsatia-remote/elsatia_remote.py on the integration pipe, for one test.</summary>
    private sealed class RemoteAppStandIn : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// On Unix, .NET named pipes are socket files in the temp folder named CoreFxPipe_ followed
        /// by the pipe name. The file's existence is how readiness is detected.
        /// </summary>
        private static readonly string Socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + ElsatiaRemoteIntegrationProtocol.PipeName);

        private RemoteAppStandIn(Process process) => _process = process;

        public static RemoteAppStandIn Start()
        {
            // A socket file left from an earlier run is removed, so the wait below cannot succeed
            // at once.
            if (File.Exists(Socket)) File.Delete(Socket);
            // -u keeps the script's output unbuffered. The temp folder is passed without its
            // trailing slash.
            var process = Process.Start(new ProcessStartInfo("python3", $"-u \"{Path.Combine(Root, "stubs", "elsatia-remote", "elsatia_remote.py")}\" --version 1.8.4 --temp \"{Path.GetTempPath().TrimEnd('/')}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            })!;
            // Polls up to 200 times at 25 ms intervals, about five seconds, for the socket file to
            // appear.
            for (int i = 0; i < 200 && !File.Exists(Socket); i++) Thread.Sleep(25);
            Assert.True(File.Exists(Socket), "The remote app stand-in did not open its pipe.");
            return new RemoteAppStandIn(process);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the process has already exited, and that is
            // ignored. The socket file is removed either way.
            try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
            if (File.Exists(Socket)) File.Delete(Socket);
        }
    }
}

/*
 * Sends one console command to a Rust WebRCON WebSocket and returns the reply carrying the same
 * identifier. ExecuteAsync connects with the password in the URI path, sends the JSON from
 * BuildRequest under a random identifier, and reads whole messages until TryReadResponse accepts
 * one. One deadline from the settings bounds connecting, sending and reading.
 */
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services.GameTools;

/// <summary>
/// Rust WebRCON client. Rust exposes a WebSocket at
/// <c>ws://host:port/&lt;password&gt;</c> (requires <c>rcon.port</c> +
/// <c>rcon.web 1</c>); each command is one JSON message acknowledged by a
/// matching <c>Identifier</c>.
/// </summary>
public static class RustWebRconClient
{
    /// <summary>
    /// Escaping keeps the password inside one path segment, e.g. "a/b" becomes "a%2Fb".
    /// </summary>
    public static Uri BuildUri(string host, int port, string password)
        => new($"ws://{host}:{port}/{Uri.EscapeDataString(password)}");

    /// <summary>
    /// e.g. 4242 and "status" serialize to
    /// {"Identifier":4242,"Message":"status","Name":"ValnoVik"}.
    /// </summary>
    public static string BuildRequest(int identifier, string command)
        => JsonSerializer.Serialize(new { Identifier = identifier, Message = command, Name = "ValnoVik" });

    /// <summary>Extracts the logged output from a response JSON message.</summary>
    public static string? TryReadResponse(string frame, int identifier)
    {
        try
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(frame);
            // Null means "not our reply": unparsable text, a missing or different Identifier, or a
            // non-numeric one whose GetValue throws into the catch.
            if (node is null || node["Identifier"]?.GetValue<int>() != identifier) return null;
            return node["Message"]?.GetValue<string>() ?? string.Empty;
        }
        catch { return null; }
    }

    public static async Task<RconCommandResult> ExecuteAsync(
        RconSettings settings, string password, string command, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(command)) throw new InvalidOperationException("Command is required.");
        var sw = Stopwatch.StartNew();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // TimeoutSeconds is clamped to 2..60, e.g. 0 becomes 2 and 300 becomes 60.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(settings.TimeoutSeconds, 2, 60)));
        using var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(BuildUri(settings.Host, settings.Port, password), timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            throw new InvalidOperationException("Could not connect to Rust WebRCON (check rcon.port, rcon.web 1 and the password).", ex);
        }

        var id = Random.Shared.Next(1000, int.MaxValue - 1);
        var request = Encoding.UTF8.GetBytes(BuildRequest(id, command.Trim()));
        await socket.SendAsync(request, WebSocketMessageType.Text, true, timeout.Token).ConfigureAwait(false);

        var buffer = new byte[64 * 1024];
        while (!timeout.IsCancellationRequested)
        {
            // One message can span several receives, so fragments are joined in a fresh stream
            // until EndOfMessage; anything over 8 MiB aborts.
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, timeout.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    throw new InvalidOperationException("Rust WebRCON closed the connection (wrong password?).");
                }
                ms.Write(buffer, 0, result.Count);
                if (ms.Length > 8 * 1024 * 1024) throw new InvalidOperationException("Rust WebRCON response too large.");
            } while (!result.EndOfMessage);
            var text = TryReadResponse(Encoding.UTF8.GetString(ms.ToArray()), id);
            if (text is null) continue; // unmatched broadcast (console log)
            // Closing uses CancellationToken.None so an expired deadline cannot skip it, and close
            // errors are ignored since the answer is already read.
            try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None).ConfigureAwait(false); } catch { }
            return new RconCommandResult { Success = true, Response = text, Duration = sw.Elapsed };
        }
        throw new TimeoutException("Rust WebRCON did not answer in time.");
    }
}

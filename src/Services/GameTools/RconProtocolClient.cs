using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using ValnoVik.Models;

namespace ValnoVik.Services.GameTools;

/// <summary>
/// Valve Source RCON over TCP (also spoken by Minecraft, ARK and Project Zomboid). Each packet is
/// little-endian int32 size, id and type, then a null-terminated body and one more null byte.
/// A reply can span several packets: after the command an empty RESPONSE_VALUE packet is sent,
/// and the reply ends when the server answers that packet's id.
/// </summary>
public static class RconProtocolClient
{
    private const int ServerDataAuth = 3;
    private const int ServerDataAuthResponse = 2;
    private const int ServerDataExecCommand = 2;
    private const int ServerDataResponseValue = 0;
    private const int MaxPacketSize = 4096 + 10;

    public static async Task<RconCommandResult> ExecuteAsync(RconSettings settings, string password, string command, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(command))
            throw new InvalidOperationException("Command is required.");

        var sw = Stopwatch.StartNew();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(settings.TimeoutSeconds, 2, 60)));
        try
        {
            using var client = await ConnectAndAuthenticateAsync(settings, password, timeout.Token).ConfigureAwait(false);
            var stream = client.GetStream();

            const int commandId = 2;
            const int markerId = 3;
            await WritePacketAsync(stream, commandId, ServerDataExecCommand, command.Trim(), timeout.Token).ConfigureAwait(false);
            await WritePacketAsync(stream, markerId, ServerDataResponseValue, string.Empty, timeout.Token).ConfigureAwait(false);

            var response = new StringBuilder();
            while (true)
            {
                var packet = await ReadPacketAsync(stream, timeout.Token).ConfigureAwait(false);
                // The server closed the connection: what has arrived is the whole reply.
                if (packet is null) break;
                // The marker's echo (or Minecraft's "Unknown request" answer to it) ends the reply.
                if (packet.Value.Id == markerId) break;
                if (packet.Value.Id == commandId) response.Append(packet.Value.Body);
            }

            return new RconCommandResult { Success = true, Response = response.ToString(), Duration = sw.Elapsed };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"RCON at {settings.Host}:{settings.Port} did not answer in time.");
        }
    }

    public static async Task<RconCommandResult> TestAsync(RconSettings settings, string password, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(settings.TimeoutSeconds, 2, 60)));
        try
        {
            using var client = await ConnectAndAuthenticateAsync(settings, password, timeout.Token).ConfigureAwait(false);
            return new RconCommandResult { Success = true, Response = $"Connected and authenticated to {settings.Host}:{settings.Port}.", Duration = sw.Elapsed };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"RCON at {settings.Host}:{settings.Port} did not answer in time.");
        }
    }

    private static async Task<TcpClient> ConnectAndAuthenticateAsync(RconSettings settings, string password, CancellationToken ct)
    {
        if (settings.Port <= 0)
            throw new InvalidOperationException("No RCON port is set for this server.");

        var client = new TcpClient();
        try
        {
            using (ct.Register(client.Close))
            {
                try
                {
                    await client.ConnectAsync(settings.Host, settings.Port).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException or NullReferenceException)
                {
                    ct.ThrowIfCancellationRequested();
                    throw new InvalidOperationException($"Could not connect to RCON at {settings.Host}:{settings.Port}: {ex.Message}", ex);
                }
            }

            var stream = client.GetStream();
            const int authId = 1;
            await WritePacketAsync(stream, authId, ServerDataAuth, password ?? string.Empty, ct).ConfigureAwait(false);
            while (true)
            {
                var packet = await ReadPacketAsync(stream, ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("The RCON server closed the connection during authentication (wrong password?).");
                // Source servers send an empty RESPONSE_VALUE before the AUTH_RESPONSE; skip it.
                if (packet.Type != ServerDataAuthResponse) continue;
                if (packet.Id == -1)
                    throw new InvalidOperationException("The RCON password was rejected.");
                if (packet.Id == authId) return client;
            }
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private static async Task WritePacketAsync(NetworkStream stream, int id, int type, string body, CancellationToken ct)
    {
        var payload = Encoding.UTF8.GetBytes(body);
        var packet = new byte[payload.Length + 14];
        WriteInt32(packet, 0, payload.Length + 10);
        WriteInt32(packet, 4, id);
        WriteInt32(packet, 8, type);
        Buffer.BlockCopy(payload, 0, packet, 12, payload.Length);
        await stream.WriteAsync(packet, 0, packet.Length, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Null when the server closed the connection before a new packet began.</summary>
    private static async Task<(int Id, int Type, string Body)?> ReadPacketAsync(NetworkStream stream, CancellationToken ct)
    {
        var header = new byte[4];
        if (!await ReadExactAsync(stream, header, ct).ConfigureAwait(false)) return null;
        var size = ReadInt32(header, 0);
        if (size < 10 || size > MaxPacketSize)
            throw new InvalidDataException($"Invalid RCON packet size {size}.");
        var data = new byte[size];
        if (!await ReadExactAsync(stream, data, ct).ConfigureAwait(false))
            throw new EndOfStreamException("The RCON server closed the connection mid-packet.");
        var bodyLength = size - 10;
        return (ReadInt32(data, 0), ReadInt32(data, 4), Encoding.UTF8.GetString(data, 8, bodyLength));
    }

    private static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        using (ct.Register(stream.Close))
        {
            while (read < buffer.Length)
            {
                int n;
                try
                {
                    n = await stream.ReadAsync(buffer, read, buffer.Length - read, ct).ConfigureAwait(false);
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    throw new OperationCanceledException(ct);
                }
                if (n <= 0)
                {
                    if (read == 0) return false;
                    throw new EndOfStreamException("The RCON server closed the connection mid-packet.");
                }
                read += n;
            }
        }
        return true;
    }

    private static void WriteInt32(byte[] buffer, int offset, int value)
    {
        buffer[offset] = (byte)value;
        buffer[offset + 1] = (byte)(value >> 8);
        buffer[offset + 2] = (byte)(value >> 16);
        buffer[offset + 3] = (byte)(value >> 24);
    }

    private static int ReadInt32(byte[] buffer, int offset)
        => buffer[offset] | buffer[offset + 1] << 8 | buffer[offset + 2] << 16 | buffer[offset + 3] << 24;
}

/*
 * Drives a locally running remote-access application over a named pipe, exchanging one
 * newline-terminated JSON message each way per call. Public commands are built by CreateCommand
 * and sent through SendWithLaunchAsync, which retries a few quick sends, then starts the
 * executable found by FindExecutable and polls until it answers or 15 seconds pass. Every answered
 * command is written to the host's event log through RecordResult. GetStatusAsync makes a single
 * attempt and never launches anything. CreateConnectionTicketAsync validates its request before
 * sending and the reply afterwards.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class ElsatiaRemoteIntegrationService {
  /// <summary>
  /// Shared by writes and reads; compact output matters because the serializer escapes newlines
  /// inside strings, so the single trailing newline written after each message is its only raw
  /// newline.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new() {
    PropertyNameCaseInsensitive = true,
    WriteIndented = false
  };

  private readonly AppHost _host;

  public ElsatiaRemoteIntegrationService(AppHost host) {
    _host = host ?? throw new ArgumentNullException(nameof(host));
  }

  /// <summary>
  /// Returns the first candidate that exists, probing in order: a sibling folder of this app's
  /// directory, a Remote subfolder, the app directory itself, then per-machine and per-user install
  /// folders; null when none exist.
  /// </summary>
  public string? FindExecutable() {
    // BaseDirectory usually ends with a separator, and GetParent on such a path would return the
    // same directory instead of its parent.
    string current = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    string? parent = Directory.GetParent(current)?.FullName;
    string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    string localPrograms = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
    return new[] {
        string.IsNullOrWhiteSpace(parent) ? string.Empty : Path.Combine(parent, "Elsatia Remote Store Preview", "ElsatiaRemote.exe"),
        Path.Combine(current, "Remote", "ElsatiaRemote.exe"),
        Path.Combine(current, "ElsatiaRemote.exe"),
        Path.Combine(programFiles, "Ixtalio", "Elsatia Remote Store Preview", "ElsatiaRemote.exe"),
        Path.Combine(localPrograms, "Ixtalio", "Elsatia Remote Store Preview", "ElsatiaRemote.exe")
    }.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));
  }

  /// <summary>
  /// Unlike the other commands this never launches the application; a null reply becomes a
  /// synthetic failure whose message and state depend on whether an executable can be found.
  /// </summary>
  public async Task<ElsatiaRemoteCommandResponse> GetStatusAsync(CancellationToken cancellationToken = default) {
    var response = await TrySendAsync(new ElsatiaRemoteCommand { Type = "status", AutoConnect = false }, 900, cancellationToken)
        .ConfigureAwait(false);
    return response ?? new ElsatiaRemoteCommandResponse {
      Success = false,
      Message = FindExecutable() is null ? "Elsatia Remote is not installed." : "Elsatia Remote is installed but not running.",
      Status = new ElsatiaRemoteIntegrationStatus { State = FindExecutable() is null ? "Not installed" : "Not running" }
    };
  }

  public Task<ElsatiaRemoteCommandResponse> ActivateAsync(CancellationToken cancellationToken = default) =>
      SendWithLaunchAsync(new ElsatiaRemoteCommand { Type = "activate", AutoConnect = false }, cancellationToken);

  public Task<ElsatiaRemoteCommandResponse> StartSharingAsync(
      ElsatiaRemoteTargetContext? context = null,
      CancellationToken cancellationToken = default) =>
      SendWithLaunchAsync(CreateCommand("share", context, string.Empty, autoConnect: false), cancellationToken);

  public async Task<ElsatiaRemoteCommandResponse> CreateConnectionTicketAsync(
      ElsatiaRemoteTargetContext? context = null,
      CancellationToken cancellationToken = default) {
    context ??= new ElsatiaRemoteTargetContext();
    string requestId = NormalizeRequestId(context.ConnectionRequestId);
    if (requestId.Length != 32) {
      throw new InvalidOperationException(
          "The one-click connection request is missing a valid request ID.");
    }
    if (string.IsNullOrWhiteSpace(context.TargetDeviceId) || context.TargetDeviceId.Trim().Length < 8) {
      throw new InvalidOperationException(
          "The controlling computer must have a valid registered Elsatia Cloud device ID before one-click remote access can be used.");
    }
    // A missing timestamp becomes MinValue so the explicit check below rejects it. Accepted ages
    // run from one minute ahead of this clock to two minutes old: stamped 90 seconds ago passes, 3
    // minutes ago throws.
    DateTimeOffset requestedUtc = context.RequestedUtc ?? DateTimeOffset.MinValue;
    TimeSpan requestAge = DateTimeOffset.UtcNow - requestedUtc;
    if (requestedUtc == DateTimeOffset.MinValue ||
        requestAge < TimeSpan.FromMinutes(-1) ||
        requestAge > TimeSpan.FromMinutes(2)) {
      throw new InvalidOperationException(
          "The one-click connection request is missing a fresh timestamp.");
    }

    var command = CreateCommand(
        "create_connection_ticket", context, string.Empty,
        autoConnect: false, autoApproveValidatedViewer: true);
    var response = await SendWithLaunchAsync(command, cancellationToken).ConfigureAwait(false);
    // The reply is accepted only if it succeeded, carries exactly six digits after normalizing,
    // has an expiry still in the future, and echoes the same request ID, compared after
    // normalization and ignoring case.
    string ticket = NormalizeAccessCode(response.ConnectionTicket);
    if (!response.Success ||
        ticket.Length != 6 ||
        !response.ConnectionTicketExpiresUtc.HasValue ||
        response.ConnectionTicketExpiresUtc.Value <= DateTimeOffset.UtcNow ||
        !string.Equals(
            NormalizeRequestId(response.ConnectionRequestId), requestId,
            StringComparison.OrdinalIgnoreCase)) {
      throw new InvalidOperationException(
          string.IsNullOrWhiteSpace(response.Message)
              ? "Elsatia Remote did not return a valid device-bound one-click connection ticket. Update Elsatia Remote to version 1.8.4 or newer."
              : response.Message);
    }
    // The caller receives the digits only, so a reply of "123-456" is returned as "123456".
    response.ConnectionTicket = ticket;
    return response;
  }

  public Task<ElsatiaRemoteCommandResponse> PrepareTargetAsync(
      ElsatiaRemoteTargetContext context,
      CancellationToken cancellationToken = default) =>
      SendWithLaunchAsync(CreateCommand("connect", context, string.Empty, autoConnect: false), cancellationToken);

  public Task<ElsatiaRemoteCommandResponse> ConnectAsync(
      string accessCode,
      ElsatiaRemoteTargetContext? context = null,
      bool autoConnect = true,
      CancellationToken cancellationToken = default) {
    // " 12 34 56 " becomes "123456"; "12345" has five digits and throws before any pipe traffic.
    string normalized = NormalizeAccessCode(accessCode);
    if (normalized.Length != 6) {
      throw new InvalidOperationException("Enter the six-digit Elsatia Remote access code from the target computer.");
    }
    return SendWithLaunchAsync(CreateCommand("connect", context, normalized, autoConnect), cancellationToken);
  }

  public Task<ElsatiaRemoteCommandResponse> DisconnectAsync(CancellationToken cancellationToken = default) =>
      SendWithLaunchAsync(new ElsatiaRemoteCommand { Type = "disconnect", AutoConnect = false }, cancellationToken);

  /// <summary>
  /// Before launching it makes three 900 ms attempts with 250 ms pauses between them, at most 3.2
  /// seconds; after launching it polls every 300 ms with a 1200 ms per-attempt timeout. With no
  /// executable a FileNotFoundException is thrown instead of launching.
  /// </summary>
  private async Task<ElsatiaRemoteCommandResponse> SendWithLaunchAsync(
      ElsatiaRemoteCommand command,
      CancellationToken cancellationToken) {
    ElsatiaRemoteCommandResponse? response = null;
    for (int attempt = 0; attempt < 3 && response is null; attempt++) {
      response = await TrySendAsync(command, 900, cancellationToken).ConfigureAwait(false);
      if (response is null && attempt < 2) {
        await Task.Delay(250, cancellationToken).ConfigureAwait(false);
      }
    }
    if (response is not null) {
      RecordResult(command, response);
      return response;
    }

    string executable = FindExecutable()
        ?? throw new FileNotFoundException("The Elsatia Remote component was not found. Reinstall the unified Elsatia Server Tools bundle or install Elsatia Remote 1.8.4.");
    // Started through the shell from its own folder; the process is not awaited, because the
    // polling loop below detects readiness through the pipe.
    Process.Start(new ProcessStartInfo {
      FileName = executable,
      WorkingDirectory = Path.GetDirectoryName(executable) ?? AppContext.BaseDirectory,
      UseShellExecute = true
    });
    // A freshly launched instance gets up to 15 seconds to open its integration channel.
    DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(15);
    while (DateTimeOffset.UtcNow < deadline) {
      cancellationToken.ThrowIfCancellationRequested();
      await Task.Delay(300, cancellationToken).ConfigureAwait(false);
      response = await TrySendAsync(command, 1200, cancellationToken).ConfigureAwait(false);
      if (response is not null) {
        RecordResult(command, response);
        return response;
      }
    }
    throw new TimeoutException("Elsatia Remote opened but did not make its Server Manager integration channel available within 15 seconds.");
  }

  /// <summary>
  /// Successful replies are logged as Information and failures as Warning; a blank target name is
  /// shown as this computer.
  /// </summary>
  private void RecordResult(ElsatiaRemoteCommand command, ElsatiaRemoteCommandResponse response) {
    string target = string.IsNullOrWhiteSpace(command.TargetName) ? "this computer" : command.TargetName;
    _host.Events.Add(
        "integration",
        "Elsatia Remote Store Preview",
        $"{command.Type} request for {target}: {response.Message}",
        response.Success ? "Information" : "Warning");
  }

  /// <summary>
  /// A null context yields empty fields. Text is trimmed and capped at 160 characters, the base URL
  /// at 512, and the request ID is normalized to 32 hex digits or empty.
  /// </summary>
  private static ElsatiaRemoteCommand CreateCommand(
      string type,
      ElsatiaRemoteTargetContext? context,
      string accessCode,
      bool autoConnect,
      bool autoApproveValidatedViewer = false) {
    context ??= new ElsatiaRemoteTargetContext();
    return new ElsatiaRemoteCommand {
      Type = type,
      Source = "ValnoVik Store Preview",
      AccessCode = accessCode,
      TargetName = Limit(context.TargetName, 160),
      TargetDeviceId = Limit(context.TargetDeviceId, 160),
      FleetNodeId = Limit(context.FleetNodeId, 160),
      ServerId = Limit(context.ServerId, 160),
      ServerName = Limit(context.ServerName, 160),
      BaseUrl = Limit(context.BaseUrl, 512),
      AutoConnect = autoConnect,
      AutoApproveValidatedViewer = autoApproveValidatedViewer,
      ConnectionRequestId = NormalizeRequestId(context.ConnectionRequestId),
      RequestedUtc = context.RequestedUtc
    };
  }

  /// <summary>
  /// One timeout covers connect, write and read together, clamped to 250 to 15000 ms. Timeouts, I/O
  /// errors and cancellation, including the caller's, return null, which callers read as
  /// unreachable; the size error from WriteMessageAsync is not caught here and propagates.
  /// </summary>
  private static async Task<ElsatiaRemoteCommandResponse?> TrySendAsync(
      ElsatiaRemoteCommand command,
      int timeoutMilliseconds,
      CancellationToken cancellationToken) {
    using var pipe = new NamedPipeClientStream(
        ".",
        "Ixtalio.ElsatiaRemote.StorePreview.Integration.v1",
        PipeDirection.InOut,
        PipeOptions.Asynchronous);
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    try {
      timeout.CancelAfter(Math.Clamp(timeoutMilliseconds, 250, 15_000));
      await pipe.ConnectAsync(timeout.Token).ConfigureAwait(false);
      await WriteMessageAsync(pipe, command, timeout.Token).ConfigureAwait(false);
      return await ReadMessageAsync<ElsatiaRemoteCommandResponse>(pipe, timeout.Token).ConfigureAwait(false);
    } catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException) {
      return null;
    }
  }

  /// <summary>
  /// Writes UTF-8 JSON followed by one newline and flushes; payloads that are empty or larger than
  /// 131072 bytes are refused before anything is written.
  /// </summary>
  private static async Task WriteMessageAsync<T>(Stream stream, T payload, CancellationToken cancellationToken) {
    byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
    int maximumBytes = 131072;
    if (bytes.Length == 0 || bytes.Length > maximumBytes) {
      throw new InvalidOperationException("The Elsatia Remote integration request is too large.");
    }
    await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    await stream.WriteAsync("\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
  }

  /// <summary>
  /// Reads 1024-byte chunks until a newline or end of stream; bytes after the newline in the same
  /// chunk are discarded. An empty, oversized or invalid-JSON message yields default. Example:
  /// 130500 bytes collected plus a full 1024-byte chunk without a newline makes 131524, over the
  /// limit, so default is returned.
  /// </summary>
  private static async Task<T?> ReadMessageAsync<T>(Stream stream, CancellationToken cancellationToken) {
    int maximumBytes = 131072;
    using var payload = new MemoryStream();
    byte[] buffer = new byte[1024];
    while (payload.Length <= maximumBytes) {
      int read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
      if (read == 0) {
        break;
      }
      int newline = Array.IndexOf(buffer, (byte)'\n', 0, read);
      int count = newline >= 0 ? newline : read;
      if (payload.Length + count > maximumBytes) {
        return default;
      }
      await payload.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
      if (newline >= 0) {
        break;
      }
    }
    if (payload.Length == 0 || payload.Length > maximumBytes) {
      return default;
    }
    try {
      return JsonSerializer.Deserialize<T>(payload.ToArray(), JsonOptions);
    } catch (JsonException) {
      return default;
    }
  }

  /// <summary>
  /// Keeps only the first six digits anywhere in the input; null becomes empty.
  /// </summary>
  private static string NormalizeAccessCode(string? value) =>
      new((value ?? string.Empty).Where(char.IsDigit).Take(6).ToArray());

  /// <summary>
  /// Any form Guid.TryParse accepts becomes 32 lowercase hex digits without hyphens; anything else
  /// becomes empty, which CreateConnectionTicketAsync rejects by its length check.
  /// </summary>
  private static string NormalizeRequestId(string? value) {
    if (!Guid.TryParse(value?.Trim(), out Guid requestId)) {
      return string.Empty;
    }
    return requestId.ToString("N");
  }

  /// <summary>
  /// Trims before cutting, so surrounding whitespace does not count toward the limit.
  /// </summary>
  private static string Limit(string? value, int maximumLength) {
    string text = (value ?? string.Empty).Trim();
    return text.Length <= maximumLength ? text : text[..maximumLength];
  }
}

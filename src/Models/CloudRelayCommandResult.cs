using System.Text.Json.Serialization;

namespace ValnoVik.Models;

/// <summary>
/// The reply sent back over the relay for one CloudRelayCommand. Successes may carry Data;
/// failures carry an ErrorCode instead.
/// </summary>
public sealed class CloudRelayCommandResult
{
    [JsonPropertyName("commandId")]
    public string CommandId { get; set; } = string.Empty;

    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("serverId")]
    public string ServerId { get; set; } = string.Empty;

    [JsonPropertyName("commandType")]
    public string CommandType { get; set; } = string.Empty;

    [JsonPropertyName("data")]
    public Dictionary<string, string>? Data { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = string.Empty;

    [JsonPropertyName("startedUtc")]
    public DateTimeOffset StartedUtc { get; set; }

    [JsonPropertyName("completedUtc")]
    public DateTimeOffset CompletedUtc { get; set; }

    [JsonPropertyName("durationMs")]
    public long DurationMs { get; set; }
}

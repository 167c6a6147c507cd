using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Remembers which local user last signed in on this PC, so the next launch can restore that
/// session without a prompt. The file is DPAPI-protected for the current Windows user and is tied
/// to the signed-in account and the registered device it was saved under.
/// </summary>
public sealed class RememberedDesktopSessionStore
{
    private readonly string _filePath;

    public RememberedDesktopSessionStore(AppPaths paths)
    {
        _filePath = paths.RememberedDesktopSessionFile;
    }

    public bool TryGetUserId(AppSettings settings, out string userId)
    {
        userId = string.Empty;
        try
        {
            if (!File.Exists(_filePath) ||
                !SecretProtectionService.TryUnprotectFromStorage(File.ReadAllText(_filePath), out var json))
            {
                return false;
            }

            var entry = JsonSerializer.Deserialize<RememberedSession>(json);
            // An entry saved under another account or device registration is not restored.
            if (entry is null || string.IsNullOrWhiteSpace(entry.UserId) ||
                !string.Equals(entry.AccountEmail, settings.ElsatiaAccount.CustomerEmail, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(entry.DeviceId, settings.CloudRelay.DeviceId, StringComparison.Ordinal))
            {
                return false;
            }

            userId = entry.UserId;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    public void Save(string userId, AppSettings settings)
    {
        var entry = new RememberedSession
        {
            UserId = userId,
            AccountEmail = settings.ElsatiaAccount.CustomerEmail,
            DeviceId = settings.CloudRelay.DeviceId
        };
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, SecretProtectionService.ProtectForStorage(JsonSerializer.Serialize(entry)));
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }
        }
        catch (IOException)
        {
        }
    }

    private sealed class RememberedSession
    {
        public string UserId { get; set; } = string.Empty;
        public string AccountEmail { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
    }
}

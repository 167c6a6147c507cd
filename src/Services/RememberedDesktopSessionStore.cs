using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Remembers the local user last signed in on this computer, tied to the Elsatia account and the
/// registered device it was saved under. The file is protected for the current Windows user.
/// </summary>
public sealed class RememberedDesktopSessionStore
{
    private readonly AppPaths _paths;

    public RememberedDesktopSessionStore(AppPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    /// <summary>
    /// A record saved under another account or device, or one that cannot be read, is removed and
    /// gives no user.
    /// </summary>
    public bool TryGetUserId(AppSettings settings, out string userId)
    {
        ArgumentNullException.ThrowIfNull(settings);
        userId = string.Empty;
        try
        {
            if (!File.Exists(_paths.RememberedDesktopSessionFile))
                return false;

            var stored = File.ReadAllText(_paths.RememberedDesktopSessionFile).Trim();
            var record = SecretProtectionService.TryUnprotectFromStorage(stored, out var json)
                ? JsonSerializer.Deserialize<RememberedSession>(json)
                : null;
            if (record is null || string.IsNullOrWhiteSpace(record.UserId) || !record.Matches(settings))
            {
                Clear();
                return false;
            }

            userId = record.UserId.Trim();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    public void Save(string userId, AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(userId))
            throw new ArgumentException("A user id is required.", nameof(userId));

        var record = new RememberedSession
        {
            UserId = userId.Trim(),
            CustomerEmail = settings.ElsatiaAccount.CustomerEmail.Trim(),
            DeviceId = settings.CloudRelay.DeviceId.Trim()
        };
        var path = _paths.RememberedDesktopSessionFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, SecretProtectionService.ProtectForStorage(JsonSerializer.Serialize(record)));
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_paths.RememberedDesktopSessionFile))
                File.Delete(_paths.RememberedDesktopSessionFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A record that cannot be deleted still fails the account and device match once they change.
        }
    }

    private sealed class RememberedSession
    {
        public string UserId { get; set; } = string.Empty;
        public string CustomerEmail { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;

        public bool Matches(AppSettings settings) =>
            string.Equals(CustomerEmail, settings.ElsatiaAccount.CustomerEmail.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(DeviceId, settings.CloudRelay.DeviceId.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}

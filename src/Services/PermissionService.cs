/*
 * Keeps permission user accounts in a JSON file and handles account management, login with
 * lockout, and the mapping from roles to permissions. Every operation that reads or changes
 * accounts takes a lock shared by all instances using the same full file path. It then reloads the
 * whole list from disk, changes it in memory and writes it back through a temporary file, so
 * concurrent calls within one process cannot lose each other's writes. Passwords are stored as
 * salted PBKDF2-SHA256 hashes, and a successful login rehashes records made with older or weaker
 * settings. Accounts returned to callers are copies with salt and hash blanked, and guards keep at
 * least one enabled Owner in place.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class PermissionService
{
    /// <summary>
    /// One lock object per full file path, compared case-insensitively, shared by every instance. A
    /// per-instance lock would let two instances interleave load, modify and save on the same file,
    /// and one instance's changes would be lost.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> FileLocks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Marks paths for which a recovery copy of a malformed file has already been attempted, so
    /// repeated parse failures make at most one attempt per path for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> RecoveryCopiesCreated = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A lockout lasts 60 seconds, and that is the figure shown in the lockout message.
    /// </summary>
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(1);
    private const int SaltSizeBytes = 16;
    private const int HashSizeBytes = 32;
    /// <summary>
    /// Iteration count assumed for records whose stored version or iteration count is zero or
    /// negative.
    /// </summary>
    private const int LegacyIterations = 100000;
    private const int CurrentHashVersion = 2;
    /// <summary>
    /// A record with a version below 2, or an effective iteration count below 210000, is rehashed
    /// at these settings on its next successful login.
    /// </summary>
    private const int CurrentIterations = 210000;
    private const int MaxFailedAttempts = 5;
    /// <summary>
    /// Lenient reading accepts any property-name casing, trailing commas and comments in the file,
    /// and enums such as roles are read and written by name.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _usersPath;
    private readonly object _lock;

    public PermissionService(string? dataRoot = null)
    {
        var paths = new AppPaths(dataRoot);
        paths.EnsureCreated();
        // The full path makes relative and absolute spellings of the same file share one key in
        // FileLocks, and therefore one lock.
        _usersPath = Path.GetFullPath(paths.PermissionUsersFile);
        _lock = FileLocks.GetOrAdd(_usersPath, _ => new object());
    }

    public IReadOnlyList<PermissionUserAccount> GetUsers()
    {
        lock (_lock)
        {
            // Returns copies sorted by username, so no salt or hash leaves the service and changes
            // to the returned objects never reach stored state.
            return LoadUsersNoLock()
                .OrderBy(user => user.Username)
                .Select(CloneUser)
                .ToList();
        }
    }

    /// <summary>
    /// Returns null for a blank id or when no account matches; ids are compared case-insensitively.
    /// </summary>
    public PermissionUserAccount? GetUserById(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return null;
        }

        lock (_lock)
        {
            var user = LoadUsersNoLock().FirstOrDefault(existing => existing.Id.Equals(userId, StringComparison.OrdinalIgnoreCase));
            return user is null ? null : CloneUser(user);
        }
    }

    public bool HasAnyUsers()
    {
        lock (_lock)
        {
            return LoadUsersNoLock().Count > 0;
        }
    }

    public bool HasOwnerUser()
    {
        lock (_lock)
        {
            // Only enabled Owners count, so a file whose only Owner is disabled reports false.
            return LoadUsersNoLock().Any(user => user.Enabled && user.Role == PermissionRole.Owner);
        }
    }

    public Task<PermissionUserAccount> CreateUserAsync(string username, string displayName, string password, PermissionRole role)
    {
        // Usernames are trimmed and lowercased before the checks, so " Alice " and "alice"
        // collide, and the stored form is lowercase.
        username = NormalizeUsername(username);
        if (string.IsNullOrWhiteSpace(username))
        {
            throw new InvalidOperationException("Username is required.");
        }

        // The password is checked before the lock is taken, so a short password fails without
        // reading the file.
        ValidatePassword(password);

        lock (_lock)
        {
            var users = LoadUsersNoLock();
            if (users.Any(user => user.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("A user with that username already exists.");
            }

            // When the list is empty, whether because the file is missing, blank or malformed,
            // the next account created must be an Owner. The system therefore always starts with
            // someone able to manage users.
            if (users.Count == 0 && role != PermissionRole.Owner)
            {
                throw new InvalidOperationException("The first permission account must use the Owner role.");
            }

            CreatePasswordHash(password, CurrentIterations, out var saltBase64, out var hashBase64);
            var now = DateTimeOffset.UtcNow;
            var user = new PermissionUserAccount
            {
                Username = username,
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? username : displayName.Trim(),
                Role = role,
                Enabled = true,
                PasswordSaltBase64 = saltBase64,
                PasswordHashBase64 = hashBase64,
                PasswordHashVersion = CurrentHashVersion,
                PasswordIterations = CurrentIterations,
                CreatedUtc = now
            };
            users.Add(user);
            SaveUsersNoLock(users);
            // All work runs synchronously under the lock. The returned task is already complete,
            // and errors are thrown directly to the caller instead of being stored in the task.
            return Task.FromResult(CloneUser(user));
        }
    }

    public Task UpdateUserAsync(string userId, string displayName, PermissionRole role, bool enabled)
    {
        lock (_lock)
        {
            var users = LoadUsersNoLock();
            var user = users.FirstOrDefault(existing => existing.Id.Equals(userId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("User was not found.");

            // The change is blocked only when the target is currently an enabled Owner, the change
            // would disable or demote it, and no other enabled Owner exists. Example: with one
            // enabled Owner and one disabled Owner, changing the first to Admin throws, while
            // saving it as an enabled Owner with a new display name passes.
            if (user.Enabled &&
                user.Role == PermissionRole.Owner &&
                (!enabled || role != PermissionRole.Owner) &&
                !users.Any(existing => !existing.Id.Equals(user.Id, StringComparison.OrdinalIgnoreCase) && existing.Enabled && existing.Role == PermissionRole.Owner))
            {
                throw new InvalidOperationException("You cannot disable or demote the last enabled Owner account.");
            }

            user.DisplayName = string.IsNullOrWhiteSpace(displayName) ? user.Username : displayName.Trim();
            user.Role = role;
            user.Enabled = enabled;
            // Disabling clears the failure count and any lockout, so an account that is enabled
            // again starts with a clean slate.
            if (!enabled)
            {
                user.FailedLoginCount = 0;
                user.LockoutUntilUtc = null;
            }
            SaveUsersNoLock(users);
        }

        return Task.CompletedTask;
    }

    public Task ResetPasswordAsync(string userId, string newPassword)
    {
        ValidatePassword(newPassword);

        lock (_lock)
        {
            var users = LoadUsersNoLock();
            var user = users.FirstOrDefault(existing => existing.Id.Equals(userId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("User was not found.");

            // Each reset draws a new salt and writes current settings. Clearing the counters lets
            // the user log in right away, even while locked out.
            CreatePasswordHash(newPassword, CurrentIterations, out var saltBase64, out var hashBase64);
            user.PasswordSaltBase64 = saltBase64;
            user.PasswordHashBase64 = hashBase64;
            user.PasswordHashVersion = CurrentHashVersion;
            user.PasswordIterations = CurrentIterations;
            user.FailedLoginCount = 0;
            user.LockoutUntilUtc = null;
            SaveUsersNoLock(users);
        }

        return Task.CompletedTask;
    }

    public Task DeleteUserAsync(string userId)
    {
        lock (_lock)
        {
            var users = LoadUsersNoLock();
            var user = users.FirstOrDefault(existing => existing.Id.Equals(userId, StringComparison.OrdinalIgnoreCase));
            if (user is null)
            {
                // An unknown id is a no-op rather than an error.
                return Task.CompletedTask;
            }

            // This checks the role only, not whether the target is enabled, so no Owner can be
            // removed, enabled or not, unless some other enabled Owner remains.
            if (user.Role == PermissionRole.Owner &&
                !users.Any(existing => !existing.Id.Equals(user.Id, StringComparison.OrdinalIgnoreCase) && existing.Enabled && existing.Role == PermissionRole.Owner))
            {
                throw new InvalidOperationException("You cannot delete the last enabled Owner account.");
            }

            users.Remove(user);
            SaveUsersNoLock(users);
        }

        return Task.CompletedTask;
    }

    public Task<PermissionAuthResult> AuthenticateAsync(string username, string password)
    {
        username = NormalizeUsername(username);
        lock (_lock)
        {
            var users = LoadUsersNoLock();
            var user = users.FirstOrDefault(existing => existing.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
            // Unknown and disabled users get the same reply as a wrong password, and nothing is
            // saved, so their records are untouched.
            if (user is null)
            {
                return Task.FromResult(FailedAuthentication());
            }

            if (!user.Enabled)
            {
                return Task.FromResult(FailedAuthentication());
            }

            var now = DateTimeOffset.UtcNow;
            // While a lockout is active, even a correct password is rejected without computing a
            // hash. The seconds are rounded up with a minimum of 1: 12.3 seconds left reads as "13
            // seconds".
            if (user.LockoutUntilUtc is { } lockoutUntil && lockoutUntil > now)
            {
                var remaining = lockoutUntil - now;
                return Task.FromResult(new PermissionAuthResult
                {
                    Success = false,
                    Message = $"Too many failed attempts. Try again in {Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds))} seconds.",
                    RetryAfter = remaining
                });
            }

            // An expired lockout clears both fields, giving the user five fresh attempts instead
            // of locking again on the next miss. Both paths below save this change.
            if (user.LockoutUntilUtc is not null)
            {
                user.LockoutUntilUtc = null;
                user.FailedLoginCount = 0;
            }

            var iterations = GetIterations(user);
            if (!VerifyPassword(password, user.PasswordSaltBase64, user.PasswordHashBase64, iterations))
            {
                // The count is saved on every miss. The fifth consecutive miss sets a lockout
                // ending 60 seconds from now, and the reply carries that wait time in place of the
                // generic message.
                user.FailedLoginCount++;
                var result = FailedAuthentication();
                if (user.FailedLoginCount >= MaxFailedAttempts)
                {
                    user.LockoutUntilUtc = now.Add(LockoutDuration);
                    result.Message = $"Too many failed attempts. Try again in {(int)LockoutDuration.TotalSeconds} seconds.";
                    result.RetryAfter = LockoutDuration;
                }
                SaveUsersNoLock(users);
                return Task.FromResult(result);
            }

            user.FailedLoginCount = 0;
            user.LockoutUntilUtc = null;
            user.LastLoginUtc = now;
            // The upgrade rehashes the plaintext password that was just verified, with a new salt,
            // because the stored hash cannot be converted directly.
            if (NeedsPasswordUpgrade(user))
            {
                CreatePasswordHash(password, CurrentIterations, out var upgradedSaltBase64, out var upgradedHashBase64);
                user.PasswordSaltBase64 = upgradedSaltBase64;
                user.PasswordHashBase64 = upgradedHashBase64;
                user.PasswordHashVersion = CurrentHashVersion;
                user.PasswordIterations = CurrentIterations;
            }
            // Saved on every success to record LastLoginUtc and the cleared counters.
            SaveUsersNoLock(users);
            return Task.FromResult(new PermissionAuthResult
            {
                Success = true,
                Message = "Login successful.",
                User = CloneUser(user),
                Permissions = GetPermissionsForRole(user.Role)
            });
        }
    }

    /// <summary>
    /// Judges only the Enabled and Role values on the object passed in, not the file, so an
    /// outdated copy keeps its old answer until the caller reloads the account.
    /// </summary>
    public bool HasPermission(PermissionUserAccount? user, AppPermission permission)
    {
        if (user is null || !user.Enabled)
        {
            return false;
        }

        return GetPermissionsForRole(user.Role).Contains(permission);
    }

    /// <summary>
    /// Owner receives every AppPermission value, so new enum members reach Owner without changes
    /// here, while other roles get only what is listed. Admin lacks DeleteServer and ManageUsers,
    /// and an unrecognized role gets an empty list. Each call builds a new list.
    /// </summary>
    public static IReadOnlyList<AppPermission> GetPermissionsForRole(PermissionRole role)
    {
        return role switch
        {
            PermissionRole.Owner => Enum.GetValues<AppPermission>().ToList(),
            PermissionRole.Admin => new List<AppPermission>
            {
                AppPermission.ViewDashboard,
                AppPermission.ViewServers,
                AppPermission.ViewLogs,
                AppPermission.ViewMetrics,
                AppPermission.StartServer,
                AppPermission.StopServer,
                AppPermission.RestartServer,
                AppPermission.SendConsoleCommand,
                AppPermission.EditServer,
                AppPermission.InstallOrUpdateServer,
                AppPermission.ManageBackups,
                AppPermission.ManageConfigSnapshots,
                AppPermission.ManageWorkshopMods,
                AppPermission.ManageScheduledTasks,
                AppPermission.ManageAlerts,
                AppPermission.ManageResourceAlerts,
                AppPermission.ManageTemplates,
                AppPermission.ManageSettings,
                AppPermission.AccessWebDashboard
            },
            PermissionRole.Moderator => new List<AppPermission>
            {
                AppPermission.ViewDashboard,
                AppPermission.ViewServers,
                AppPermission.ViewLogs,
                AppPermission.ViewMetrics,
                AppPermission.StartServer,
                AppPermission.StopServer,
                AppPermission.RestartServer,
                AppPermission.SendConsoleCommand,
                AppPermission.ManageBackups,
                AppPermission.AccessWebDashboard
            },
            PermissionRole.Viewer => new List<AppPermission>
            {
                AppPermission.ViewDashboard,
                AppPermission.ViewServers,
                AppPermission.ViewLogs,
                AppPermission.ViewMetrics,
                AppPermission.AccessWebDashboard
            },
            _ => new List<AppPermission>()
        };
    }

    /// <summary>
    /// Any value not listed falls back to its enum name.
    /// </summary>
    public static string GetPermissionDescription(AppPermission permission)
    {
        return permission switch
        {
            AppPermission.ViewDashboard => "View dashboard",
            AppPermission.ViewServers => "View servers",
            AppPermission.ViewLogs => "View logs",
            AppPermission.ViewMetrics => "View CPU/RAM/player metrics",
            AppPermission.StartServer => "Start servers",
            AppPermission.StopServer => "Stop servers",
            AppPermission.RestartServer => "Restart servers",
            AppPermission.SendConsoleCommand => "Send console commands",
            AppPermission.EditServer => "Edit server settings",
            AppPermission.DeleteServer => "Delete servers",
            AppPermission.InstallOrUpdateServer => "Install or update servers",
            AppPermission.ManageBackups => "Create/restore/delete backups",
            AppPermission.ManageConfigSnapshots => "Create/restore/delete config snapshots",
            AppPermission.ManageWorkshopMods => "Manage Workshop mods",
            AppPermission.ManageScheduledTasks => "Manage scheduled task profiles",
            AppPermission.ManageAlerts => "Manage webhook alerts",
            AppPermission.ManageResourceAlerts => "Manage resource alerts",
            AppPermission.ManageTemplates => "Manage server templates",
            AppPermission.ManageSettings => "Manage app settings",
            AppPermission.ManageUsers => "Manage users and permissions",
            AppPermission.AccessWebDashboard => "Access web dashboard",
            _ => permission.ToString()
        };
    }

    /// <summary>
    /// One message covers unknown users, disabled users and wrong passwords, so the reply does not
    /// show which case happened.
    /// </summary>
    private static PermissionAuthResult FailedAuthentication()
    {
        return new PermissionAuthResult
        {
            Success = false,
            Message = "Invalid username or password."
        };
    }

    private static void ValidatePassword(string password)
    {
        // A password made only of whitespace is rejected at any length. Length counts UTF-16
        // characters.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
        {
            throw new InvalidOperationException("Password must be at least 8 characters.");
        }
    }

    private static string NormalizeUsername(string? username)
    {
        // Null becomes empty, which CreateUserAsync rejects and lookups never match against a
        // normalized stored name.
        return (username ?? string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Draws a new 16-byte random salt on each call and returns salt and hash as base64. The raw
    /// byte arrays are zeroed in finally blocks once they have been encoded.
    /// </summary>
    private static void CreatePasswordHash(string password, int iterations, out string saltBase64, out string hashBase64)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSizeBytes);
        try
        {
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, HashSizeBytes);
            try
            {
                saltBase64 = Convert.ToBase64String(salt);
                hashBase64 = Convert.ToBase64String(hash);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(hash);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(salt);
        }
    }

    /// <summary>
    /// Derives a hash from the stored salt and the given iteration count, taking the output length
    /// from the stored hash, and compares in constant time. Any exception, such as malformed
    /// base64, yields false rather than an error.
    /// </summary>
    private static bool VerifyPassword(string password, string saltBase64, string expectedHashBase64, int iterations)
    {
        byte[]? salt = null;
        byte[]? expectedHash = null;
        byte[]? actualHash = null;
        try
        {
            salt = Convert.FromBase64String(saltBase64);
            expectedHash = Convert.FromBase64String(expectedHashBase64);
            actualHash = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expectedHash.Length);
            return CryptographicOperations.FixedTimeEquals(actualHash, expectedHash);
        }
        catch
        {
            return false;
        }
        finally
        {
            if (salt is not null)
            {
                CryptographicOperations.ZeroMemory(salt);
            }

            if (expectedHash is not null)
            {
                CryptographicOperations.ZeroMemory(expectedHash);
            }

            if (actualHash is not null)
            {
                CryptographicOperations.ZeroMemory(actualHash);
            }
        }
    }

    private static int GetIterations(PermissionUserAccount user)
    {
        // Records missing a version or an iteration count fall back to 100000 iterations.
        if (user.PasswordHashVersion <= 0 || user.PasswordIterations <= 0)
        {
            return LegacyIterations;
        }

        // Other counts are held to 10,000 to 2,000,000: a stored 5,000 is used as 10,000, and a
        // stored 3,000,000 as 2,000,000.
        return Math.Clamp(user.PasswordIterations, 10_000, 2_000_000);
    }

    private static bool NeedsPasswordUpgrade(PermissionUserAccount user)
    {
        // Example: version 1 with 100000 iterations is upgraded. Version 2 with 3,000,000 stored
        // clamps to 2,000,000, which is not below 210000, so it is not upgraded.
        return user.PasswordHashVersion < CurrentHashVersion || GetIterations(user) < CurrentIterations;
    }

    private List<PermissionUserAccount> LoadUsersNoLock()
    {
        try
        {
            // A missing or blank file yields an empty list, which CreateUserAsync treats as a new
            // system whose first account must be an Owner.
            if (!File.Exists(_usersPath))
            {
                return new List<PermissionUserAccount>();
            }

            var json = File.ReadAllText(_usersPath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<PermissionUserAccount>();
            }

            // A JSON null literal also yields an empty list.
            var users = JsonSerializer.Deserialize<List<PermissionUserAccount>>(json, JsonOptions) ?? new List<PermissionUserAccount>();
            foreach (var user in users)
            {
                // Ids, usernames and display names are tidied in memory only. A generated id is
                // stored only if a save follows this load, so a read-only call may return a
                // different id next time.
                user.Id = string.IsNullOrWhiteSpace(user.Id) ? Guid.NewGuid().ToString("N") : user.Id.Trim();
                user.Username = NormalizeUsername(user.Username);
                user.DisplayName = string.IsNullOrWhiteSpace(user.DisplayName) ? user.Username : user.DisplayName.Trim();
                // A negative failure count from a hand-edited file is treated as zero.
                user.FailedLoginCount = Math.Max(0, user.FailedLoginCount);
            }

            return users;
        }
        catch (JsonException)
        {
            // A parse failure yields an empty list rather than an error. The next save then
            // replaces the damaged file, which is why a copy is taken first. A read failure, such
            // as a locked file, is passed to the caller, so no save replaces a file it could not read.
            TryPreserveMalformedUsersFile();
            return new List<PermissionUserAccount>();
        }
    }

    private void SaveUsersNoLock(List<PermissionUserAccount> users)
    {
        var directory = Path.GetDirectoryName(_usersPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writing to a .tmp sibling and then moving it over the target replaces the file as a
        // whole instead of leaving it half-written. The fixed temporary name depends on callers
        // holding the file's lock.
        var tempPath = _usersPath + ".tmp";
        var json = JsonSerializer.Serialize(users, JsonOptions);
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, _usersPath, overwrite: true);
    }

    private void TryPreserveMalformedUsersFile()
    {
        try
        {
            // TryAdd runs before the copy, so a failed copy is not retried for this path during
            // the process.
            if (!File.Exists(_usersPath) || !RecoveryCopiesCreated.TryAdd(_usersPath, 0))
            {
                return;
            }

            var backupSuffix = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmssfff");
            // The name carries a UTC timestamp to the millisecond, and overwrite is off, so an
            // existing copy is never replaced.
            var backupPath = _usersPath + ".corrupt-" + backupSuffix + ".json";
            File.Copy(_usersPath, backupPath, overwrite: false);
        }
        catch
        {
            // Corrupt permission file preservation is best-effort only.
        }
    }

    /// <summary>
    /// The salt and hash are blanked, while the version and iteration metadata are kept, so callers
    /// can see hash settings but never the secret material.
    /// </summary>
    private static PermissionUserAccount CloneUser(PermissionUserAccount user)
    {
        return new PermissionUserAccount
        {
            Id = user.Id,
            Username = user.Username,
            DisplayName = user.DisplayName,
            Role = user.Role,
            Enabled = user.Enabled,
            PasswordSaltBase64 = string.Empty,
            PasswordHashBase64 = string.Empty,
            PasswordHashVersion = user.PasswordHashVersion,
            PasswordIterations = user.PasswordIterations,
            FailedLoginCount = user.FailedLoginCount,
            LockoutUntilUtc = user.LockoutUntilUtc,
            CreatedUtc = user.CreatedUtc,
            LastLoginUtc = user.LastLoginUtc
        };
    }
}

/*
 * Drives emailed password recovery and the local sign-in session for desktop accounts.
 * SendRecoveryEmailAsync generates an eight-digit code and posts it, with the enabled usernames,
 * to the paired cloud relay endpoint. Only after a success status does it keep the code's SHA-256
 * hash, expiry and remaining attempts in _pendingRecovery. ResetPasswordAsync must follow: it
 * checks that state and compares the entered code's hash. On a match it resets the password
 * through PermissionService and discards the state. DesktopSessionService holds the signed-in
 * identity and its permission set under a lock and raises SessionChanged after they change.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Sends one unified desktop login recovery email through Elsatia Cloud and verifies the emailed recovery code
/// locally before resetting a password.
/// </summary>
public sealed class DesktopAccountRecoveryService : IDisposable
{
    /// <summary>
    /// Five wrong codes are tolerated: each mismatch lowers AttemptsRemaining from 5 toward 0, and
    /// the next attempt after it reaches 0 discards the pending recovery.
    /// </summary>
    private const int MaximumVerificationAttempts = 5;
    /// <summary>
    /// Drives both the local expiry check and the ExpiresUtc sent in the email request.
    /// </summary>
    private static readonly TimeSpan RecoveryLifetime = TimeSpan.FromMinutes(15);
    /// <summary>
    /// One static client shared by every instance, so Dispose leaves it alone.
    /// </summary>
    private static readonly HttpClient SharedClient = SharedHttp.Create(followRedirects: true, timeout: TimeSpan.FromSeconds(30));

    private readonly AppHost _host;
    private readonly PermissionService _permissions;
    private readonly HttpClient _httpClient = SharedClient;
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    private readonly object _lock = new();
    /// <summary>
    /// Null when no email has been sent or after expiry, exhaustion or a completed reset; read and
    /// replaced only under _lock.
    /// </summary>
    private PendingRecovery? _pendingRecovery;

    public DesktopAccountRecoveryService(AppHost host, PermissionService permissions)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
    }

    public string RecoveryDestination
    {
        get
        {
            var email = _host.Settings.License.CustomerEmail;
            // Falls back to generic wording when no customer email is stored, so no address is
            // shown unmasked.
            return string.IsNullOrWhiteSpace(email) ? "the purchase email for this licensed computer" : MaskEmail(email);
        }
    }

    public bool IsCloudRecoveryAvailable
    {
        get
        {
            var settings = _host.Settings.CloudRelay;
            // All three must hold: a paired relay, a stored device token and a non-blank base URL.
            return settings.IsPaired
                && CloudRelayCredentialService.HasDeviceToken(settings)
                && !string.IsNullOrWhiteSpace(settings.CloudBaseUrl);
        }
    }

    public async Task<DesktopAccountRecoveryResult> SendRecoveryEmailAsync(CancellationToken cancellationToken = default)
    {
        // Collects at most 20 enabled usernames, de-duplicated and sorted case-insensitively, so
        // 'Admin' and 'admin' appear once.
        var usernames = _permissions.GetUsers()
            .Where(user => user.Enabled)
            .Select(user => user.Username)
            .Where(username => !string.IsNullOrWhiteSpace(username))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(username => username, StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToList();
        if (usernames.Count == 0)
        {
            return Failure("No enabled desktop accounts are available for recovery.");
        }

        var settings = _host.Settings.CloudRelay;
        // Normalized before the availability check and before CloudBaseUrl and DeviceId are read
        // below.
        settings.Normalize();
        if (!IsCloudRecoveryAvailable)
        {
            return Failure("Email recovery is unavailable because this computer is not connected to an active Elsatia Cloud device registration.");
        }

        string deviceToken;
        try
        {
            // Only InvalidOperationException from the token lookup becomes a failure result; any
            // other exception propagates.
            deviceToken = CloudRelayCredentialService.GetDeviceToken(settings);
        }
        catch (InvalidOperationException exception)
        {
            return Failure(exception.Message);
        }

        // The upper bound is exclusive and D8 zero-pads, so 42 becomes 00000042; every code is
        // exactly eight digits, which ResetPasswordAsync checks.
        var resetCode = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");
        var expiresUtc = DateTimeOffset.UtcNow.Add(RecoveryLifetime);
        var requestId = Guid.NewGuid().ToString("N");

        var request = new DesktopAccountRecoveryEmailRequest
        {
            RequestId = requestId,
            Usernames = usernames.ToList(),
            ResetCode = resetCode,
            ExpiresUtc = expiresUtc,
            ComputerName = Environment.MachineName,
            ClientVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0"
        };

        // Trailing slashes are trimmed from the base URL so the path gets no double slash, and the
        // device id is escaped as one path segment.
        var requestUri = $"{settings.CloudBaseUrl.Trim().TrimEnd('/')}/api/desktop-account-recovery/{Uri.EscapeDataString(settings.DeviceId)}/email";
        using var message = new HttpRequestMessage(HttpMethod.Post, requestUri);
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        message.Headers.Add("X-Elsatia-Device-Id", settings.DeviceId);
        message.Headers.Add("X-Elsatia-Client", "Elsatia-ServerManager-Windows");
        message.Content = JsonContent.Create(request, options: _jsonOptions);
        DeviceProofService.ApplyProofHeaders(message, settings);

        // Network errors and cancellation from SendAsync are not caught, so they surface as
        // exceptions rather than as a failure result.
        using var response = await _httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        DesktopAccountRecoveryEmailResponse? responseBody = null;
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(responseText))
        {
            // Best-effort parse; malformed JSON leaves responseBody null and the defaults below
            // are used.
            try { responseBody = JsonSerializer.Deserialize<DesktopAccountRecoveryEmailResponse>(responseText, _jsonOptions); }
            catch (JsonException) { }
        }

        if (!response.IsSuccessStatusCode)
        {
            // Prefers the server's 'error' text; otherwise reports the status code, for example
            // 'failed with HTTP 429'.
            return Failure(TryReadError(responseText) ?? $"Recovery email request failed with HTTP {(int)response.StatusCode}.");
        }

        // Only the hash of the code is kept. Because pending state is written after a successful
        // send, a failed request leaves any earlier code valid.
        var codeHash = SHA256.HashData(Encoding.UTF8.GetBytes(resetCode));
        lock (_lock)
        {
            if (_pendingRecovery is not null)
            {
                // Zeroes the previous hash before replacing it, so a new email invalidates the
                // older code.
                CryptographicOperations.ZeroMemory(_pendingRecovery.CodeHash);
            }

            _pendingRecovery = new PendingRecovery(requestId, codeHash, expiresUtc, MaximumVerificationAttempts);
        }

        // Server-supplied message, masked address and expiry win; local values fill any that are
        // missing.
        return new DesktopAccountRecoveryResult
        {
            Success = true,
            Message = responseBody?.Message ?? "A recovery email was queued. Check your inbox and spam folder.",
            MaskedEmail = responseBody?.MaskedEmail ?? RecoveryDestination,
            ExpiresUtc = responseBody?.ExpiresUtc ?? expiresUtc
        };
    }

    public async Task<DesktopAccountRecoveryResult> ResetPasswordAsync(string username, string resetCode, string newPassword)
    {
        username = (username ?? string.Empty).Trim();
        // Non-digits are dropped, so '1234 5678' and '1234-5678' both become 12345678 before the
        // length check.
        resetCode = new string((resetCode ?? string.Empty).Where(char.IsDigit).ToArray());
        if (string.IsNullOrWhiteSpace(username))
        {
            return Failure("Enter the username from the recovery email.");
        }

        if (resetCode.Length != 8)
        {
            return Failure("Enter the eight-digit recovery code from the email.");
        }

        PendingRecovery pending;
        // Expiry and the attempt budget are checked under the lock; failing either clears the
        // state so a new email is required.
        lock (_lock)
        {
            var current = _pendingRecovery;
            if (current is null)
            {
                return Failure("Send a new recovery email first.");
            }

            if (current.ExpiresUtc <= DateTimeOffset.UtcNow)
            {
                CryptographicOperations.ZeroMemory(current.CodeHash);
                _pendingRecovery = null;
                return Failure("The recovery code expired. Send a new recovery email.");
            }

            if (current.AttemptsRemaining <= 0)
            {
                CryptographicOperations.ZeroMemory(current.CodeHash);
                _pendingRecovery = null;
                return Failure("Too many invalid code attempts. Send a new recovery email.");
            }

            pending = current;
        }

        var enteredHash = SHA256.HashData(Encoding.UTF8.GetBytes(resetCode));
        // Both arrays are 32-byte SHA-256 outputs, and FixedTimeEquals takes the same time
        // wherever they differ.
        var codeMatches = CryptographicOperations.FixedTimeEquals(enteredHash, pending.CodeHash);
        CryptographicOperations.ZeroMemory(enteredHash);

        if (!codeMatches)
        {
            lock (_lock)
            {
                if (_pendingRecovery is not null)
                {
                    // The record is immutable, so 'with' builds a new one holding the same
                    // CodeHash array.
                    _pendingRecovery = _pendingRecovery with { AttemptsRemaining = _pendingRecovery.AttemptsRemaining - 1 };
                }
            }

            return Failure("The recovery code is invalid.");
        }

        // Reached only with a correct code; a username that matches no enabled account leaves the
        // attempts and the code untouched.
        var user = _permissions.GetUsers().FirstOrDefault(existing =>
            existing.Enabled && existing.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        if (user is null)
        {
            return Failure("The username does not match an enabled account on this computer.");
        }

        try
        {
            // Any exception from the reset becomes a failure message and keeps the pending code,
            // so the same code can be tried again.
            await _permissions.ResetPasswordAsync(user.Id, newPassword);
        }
        catch (Exception exception)
        {
            return Failure(exception.Message);
        }

        // Clearing after success makes each code good for one reset only.
        lock (_lock)
        {
            if (_pendingRecovery is not null)
            {
                CryptographicOperations.ZeroMemory(_pendingRecovery.CodeHash);
            }

            _pendingRecovery = null;
        }

        return new DesktopAccountRecoveryResult { Success = true, Message = "Password reset complete. Sign in using the new password." };
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_pendingRecovery is not null)
            {
                CryptographicOperations.ZeroMemory(_pendingRecovery.CodeHash);
                _pendingRecovery = null;
            }
        }
    }

    private static DesktopAccountRecoveryResult Failure(string message) => new()
    {
        Success = false,
        Message = message
    };

    private static string MaskEmail(string email)
    {
        var value = (email ?? string.Empty).Trim();
        var atIndex = value.IndexOf('@');
        // No '@', a leading '@' or a trailing '@' yields generic wording instead of a partial
        // mask.
        if (atIndex <= 0 || atIndex == value.Length - 1)
        {
            return "the purchase email";
        }

        var localPart = value[..atIndex];
        var domain = value[(atIndex + 1)..];
        // Shows one character of a local part of up to two characters, two otherwise, then at
        // least three asterisks: 'ab' gives 'a***', 'jonathan' gives 'jo******'.
        var visible = localPart.Length <= 2 ? localPart[..1] : localPart[..2];
        return $"{visible}{new string('*', Math.Max(3, localPart.Length - visible.Length))}@{domain}";
    }

    private static string? TryReadError(string responseText)
    {
        if (string.IsNullOrWhiteSpace(responseText))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(responseText);
            // Returns the root 'error' property when present; a missing property or unparsable
            // text gives null so the caller uses its own message.
            return document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Per-email verification state; CodeHash is the only form of the code kept after sending.
    /// </summary>
    private sealed record PendingRecovery(string RequestId, byte[] CodeHash, DateTimeOffset ExpiresUtc, int AttemptsRemaining);
}

/// <summary>
/// Local desktop authentication session.
/// </summary>
public sealed class DesktopSessionService
{
    private readonly PermissionService _permissions;
    private readonly object _lock = new();
    /// <summary>
    /// Null means no one is signed in; IsAuthenticated and HasPermission both test it.
    /// </summary>
    private DesktopSessionIdentity? _identity;
    /// <summary>
    /// Replaced as a whole set on every change rather than mutated, so readers under _lock see a
    /// complete set.
    /// </summary>
    private HashSet<AppPermission> _grantedPermissions = [];

    public DesktopSessionService(PermissionService permissions)
    {
        _permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
    }

    /// <summary>
    /// Raised after the lock is released, so handlers can call back into this service.
    /// </summary>
    public event EventHandler? SessionChanged;

    public bool IsAuthenticated
    {
        get
        {
            lock (_lock)
            {
                return _identity is not null;
            }
        }
    }

    public DesktopSessionIdentity? CurrentUser
    {
        get
        {
            lock (_lock)
            {
                return _identity;
            }
        }
    }

    public IReadOnlyCollection<AppPermission> GrantedPermissions
    {
        get
        {
            lock (_lock)
            {
                // Returns a copy, so callers never hold the live set.
                return _grantedPermissions.ToArray();
            }
        }
    }

    public async Task<PermissionAuthResult> SignInAsync(string username, string password)
    {
        // A failed sign-in returns early and leaves any current session unchanged.
        var result = await _permissions.AuthenticateAsync(username, password);
        if (!result.Success || result.User is null)
        {
            return result;
        }

        lock (_lock)
        {
            _identity = ToIdentity(result.User);
            _grantedPermissions = result.Permissions.ToHashSet();
        }

        SessionChanged?.Invoke(this, EventArgs.Empty);
        return result;
    }


    /// <summary>
    /// Starts an authenticated local session for an enabled user identified by id,
    /// granting the permissions of that user's role without a password check.
    /// </summary>
    public bool TrySignInTrustedUser(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return false;
        }

        // Only an enabled account qualifies; permissions come from its role rather than from an
        // authentication result.
        var user = _permissions.GetUserById(userId.Trim());
        if (user is null || !user.Enabled)
        {
            return false;
        }

        lock (_lock)
        {
            _identity = ToIdentity(user);
            _grantedPermissions = PermissionService.GetPermissionsForRole(user.Role).ToHashSet();
        }

        SessionChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Lock()
    {
        bool wasAuthenticated;
        lock (_lock)
        {
            // The event fires only when there was something to clear, so repeated Lock calls stay
            // silent.
            wasAuthenticated = _identity is not null || _grantedPermissions.Count > 0;
            _identity = null;
            _grantedPermissions = [];
        }

        if (wasAuthenticated)
        {
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool RefreshCurrentUser()
    {
        DesktopSessionIdentity? identity;
        lock (_lock)
        {
            // Snapshots the identity so the account lookup below runs without the lock.
            identity = _identity;
        }

        if (identity is null)
        {
            return false;
        }

        var user = _permissions.GetUserById(identity.UserId);
        if (user is null || !user.Enabled)
        {
            // A removed or disabled account ends the session through Lock, which raises
            // SessionChanged.
            Lock();
            return false;
        }

        var refreshedIdentity = ToIdentity(user);
        var refreshedPermissions = PermissionService.GetPermissionsForRole(user.Role).ToHashSet();

        bool changed;
        lock (_lock)
        {
            // Another sign-in or a lock may have happened during the lookup; then the refresh is
            // discarded and false is returned.
            if (_identity is null || _identity.UserId != identity.UserId)
            {
                return false;
            }

            // The event fires only when the identity differs by its Equals or the permission set
            // differs.
            changed = !Equals(_identity, refreshedIdentity) || !_grantedPermissions.SetEquals(refreshedPermissions);
            _identity = refreshedIdentity;
            _grantedPermissions = refreshedPermissions;
        }

        if (changed)
        {
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }

        return true;
    }

    public bool HasPermission(AppPermission permission)
    {
        lock (_lock)
        {
            return _identity is not null && _grantedPermissions.Contains(permission);
        }
    }

    private static DesktopSessionIdentity ToIdentity(PermissionUserAccount user) =>
        new(user.Id, user.Username, user.DisplayName, user.Role);
}

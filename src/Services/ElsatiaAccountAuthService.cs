/*
 * Signs the manager into a cloud account by emailed code or access key, checks the saved session,
 * and signs out. Each sign-in method validates its input, posts JSON to a fixed HTTPS host, and
 * passes a successful response to CompleteLoginAsync. That method checks the session, stores the
 * token only in protected form in the host's settings, and saves them. GetAccessToken later reads
 * the token back, and ValidateCurrentSessionDetailedAsync separates definite rejections, which
 * wipe the saved account and offline grace, from unreachable or transient failures, which leave
 * them intact. Each instance owns one HttpClient; after Dispose, every public method other than
 * Dispose throws ObjectDisposedException.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Performs the manager side of the customer's verified Elsatia account flow and
/// keeps the returned cloud session available to later cloud requests.
/// </summary>
public sealed class ElsatiaAccountAuthService : IDisposable
{
    /// <summary>
    /// The only host accepted as the cloud base; ValidateCloudBaseUri compares the configured URL
    /// against it.
    /// </summary>
    private const string ProductionCloudHost = "api.relay.example";
    /// <summary>
    /// Caps how much server error text is copied into exception and result messages.
    /// </summary>
    private const int MaxErrorBodyLength = 1000;
    private readonly AppHost _host;
    /// <summary>
    /// Owned by this instance and disposed in Dispose; AppHost is not disposed here.
    /// </summary>
    private readonly HttpClient _http;
    private bool _disposed;

    public ElsatiaAccountAuthService(AppHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        // A 3xx answer is not followed and fails the IsSuccessStatusCode checks, so requests
        // carrying codes or tokens stay on the host checked by ValidateCloudBaseUri.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false
        };
        // When the 30-second timeout expires, the call throws OperationCanceledException while the
        // caller's token is not cancelled; the validation path reports that case as a timeout.
        _http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Elsatia-ServerManager/" + System.Windows.Forms.Application.ProductVersion);
    }

    /// <summary>
    /// Only asks the server to email a code; nothing is stored locally, and a non-success status
    /// throws with the server's error text.
    /// </summary>
    public async Task RequestLoginCodeAsync(string email, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        email = ValidateEmail(email);
        var url = new Uri(ValidateCloudBaseUri(_host.Settings.CloudRelay.CloudBaseUrl), "api/account/login/request");
        var request = new ElsatiaAccountLoginRequest { Email = email };
        using var response = await _http.PostAsJsonAsync(url, request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(await CreateFailureMessageAsync(
                response, "Could not request an Elsatia sign-in code", cancellationToken));
    }

    public async Task<ElsatiaAccountLoginResponse> VerifyLoginCodeAsync(
        string email,
        string code,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        email = ValidateEmail(email);
        // Codes are checked locally first, so malformed input fails without a network call.
        code = NormalizeCode(code);
        var url = new Uri(ValidateCloudBaseUri(_host.Settings.CloudRelay.CloudBaseUrl), "api/account/login/verify");
        // The machine name is sent as the device name for the new session.
        var request = new ElsatiaAccountLoginVerifyRequest { Email = email, Code = code, DeviceName = Environment.MachineName };
        using var response = await _http.PostAsJsonAsync(url, request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(await CreateFailureMessageAsync(
                response, "Elsatia account sign-in failed", cancellationToken));

        return await CompleteLoginAsync(response, email, cancellationToken);
    }

    /// <summary>
    /// Exercises an access-key-enabled cloud release through the same account
    /// session path used by normal sign-in. No email challenge is created.
    /// </summary>
    public async Task<ElsatiaAccountLoginResponse> LoginWithAccessKeyAsync(
        string email,
        string accessKey,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        email = ValidateEmail(email);
        // Whitespace anywhere in the key is removed before the 8 to 64 character length check.
        accessKey = NormalizeAccessKey(accessKey);
        var url = new Uri(ValidateCloudBaseUri(_host.Settings.CloudRelay.CloudBaseUrl), "api/account/login/reviewer");
        var request = new ElsatiaAccountAccessKeyRequest
        {
            Email = email,
            Credential = accessKey,
            DeviceName = Environment.MachineName
        };
        using var response = await _http.PostAsJsonAsync(url, request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(await CreateFailureMessageAsync(
                response, "Access key sign-in failed", cancellationToken));
        return await CompleteLoginAsync(response, email, cancellationToken);
    }

    /// <summary>
    /// Shared final step of both sign-in paths: validates the returned session, checks it belongs
    /// to the requested email, and persists it.
    /// </summary>
    private async Task<ElsatiaAccountLoginResponse> CompleteLoginAsync(
        HttpResponseMessage response,
        string email,
        CancellationToken cancellationToken)
    {
        var login = await response.Content.ReadFromJsonAsync<ElsatiaAccountLoginResponse>(cancellationToken);
        // Sessions without a token or email, or with an expiry that has already passed, are
        // rejected before anything is stored.
        if (login is null || string.IsNullOrWhiteSpace(login.AccessToken) ||
            string.IsNullOrWhiteSpace(login.CustomerEmail) || login.ExpiresUtc <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("Elsatia Cloud returned an invalid account session.");

        var verifiedEmail = ValidateEmail(login.CustomerEmail);
        if (!string.Equals(verifiedEmail, email, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The verified Elsatia account did not match the requested email address.");

        var account = _host.Settings.ElsatiaAccount;
        account.CustomerEmail = verifiedEmail;
        account.DisplayName = login.DisplayName?.Trim() ?? string.Empty;
        account.ExpiresUtc = login.ExpiresUtc;
        account.LastValidatedUtc = DateTimeOffset.UtcNow;
        // Only the protected form of the token is persisted; the caller still receives the plain
        // token inside the returned login object.
        account.ProtectedAccessToken = SecretProtectionService.ProtectForStorage(login.AccessToken);
        account.LastStatus = "Signed in";
        account.LastError = string.Empty;
        await _host.SaveAsync();
        return login;
    }

    /// <summary>
    /// Returns Valid, Invalid or Unavailable. Only definite rejections (an unprotectable token,
    /// 401/403, or an empty or expired profile) clear the saved account and offline grace; network
    /// errors, timeouts and transient statuses leave them for a later retry.
    /// </summary>
    public async Task<CloudValidationResult> ValidateCurrentSessionDetailedAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Settings are normalized before HasSession is read, so the check sees cleaned values.
        _host.Settings.Normalize();
        var account = _host.Settings.ElsatiaAccount;
        if (!account.HasSession)
            return CloudValidationResult.Invalid("No saved Elsatia account session is available.");

        string accessToken;
        // A token that cannot be unprotected can never be used again, so it is handled as a
        // definite rejection and wiped.
        try { accessToken = GetAccessToken(); }
        catch (InvalidOperationException ex)
        {
            account.Clear();
            _host.OfflineGrace.Clear();
            await _host.SaveAsync();
            return CloudValidationResult.Invalid(ex.Message);
        }

        var url = new Uri(ValidateCloudBaseUri(_host.Settings.CloudRelay.CloudBaseUrl), "api/account/me");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        HttpResponseMessage response;
        try
        {
            // Only headers are awaited here; the body is read later inside the using block that
            // disposes the response.
            response = await _http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            return CloudValidationResult.Unavailable("Elsatia Cloud is unreachable: " + ex.Message);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return CloudValidationResult.Unavailable("Elsatia Cloud account validation timed out.");
        }

        using (response)
        {
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                account.Clear();
                _host.OfflineGrace.Clear();
                await _host.SaveAsync();
                return CloudValidationResult.Invalid("The saved Elsatia account session is no longer authorized.");
            }

            if (!response.IsSuccessStatusCode)
            {
                var message = await CreateFailureMessageAsync(
                    response,
                    "Could not validate the Elsatia account session",
                    cancellationToken);
                // For example, 503 or 429 gives Unavailable, while 404 gives Invalid without
                // clearing the saved account.
                return IsTransientStatusCode(response.StatusCode)
                    ? CloudValidationResult.Unavailable(message)
                    : CloudValidationResult.Invalid(message);
            }

            var profile = await response.Content.ReadFromJsonAsync<ElsatiaAccountProfileResponse>(cancellationToken);
            if (profile is null || string.IsNullOrWhiteSpace(profile.CustomerEmail) ||
                profile.ExpiresUtc <= DateTimeOffset.UtcNow)
            {
                account.Clear();
                _host.OfflineGrace.Clear();
                await _host.SaveAsync();
                return CloudValidationResult.Invalid("The saved Elsatia account session has expired or is invalid.");
            }

            // Refreshes profile fields and the validation time; the stored token is left
            // unchanged.
            account.CustomerEmail = ValidateEmail(profile.CustomerEmail);
            account.DisplayName = profile.DisplayName?.Trim() ?? string.Empty;
            account.ExpiresUtc = profile.ExpiresUtc;
            account.LastValidatedUtc = DateTimeOffset.UtcNow;
            account.LastStatus = "Validated";
            account.LastError = string.Empty;
            await _host.SaveAsync();
            return CloudValidationResult.Valid();
        }
    }

    /// <summary>
    /// Turns Unavailable into an exception, so a bool result always reflects a definite server or
    /// local verdict.
    /// </summary>
    public async Task<bool> TryValidateCurrentSessionAsync(CancellationToken cancellationToken = default)
    {
        var validation = await ValidateCurrentSessionDetailedAsync(cancellationToken);
        if (validation.IsUnavailable) throw new InvalidOperationException(validation.Message);
        return validation.IsValid;
    }

    /// <summary>
    /// Unprotects on every call and throws InvalidOperationException when there is no session or
    /// the stored token cannot be unprotected.
    /// </summary>
    public string GetAccessToken()
    {
        ThrowIfDisposed();
        var account = _host.Settings.ElsatiaAccount;
        account.Normalize();
        if (!account.HasSession)
            throw new InvalidOperationException("Sign in to the Elsatia account before continuing.");
        if (!SecretProtectionService.TryUnprotectFromStorage(account.ProtectedAccessToken, out var accessToken))
            throw new InvalidOperationException("The saved Elsatia account session could not be decrypted for this Windows user.");
        return accessToken;
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var accessToken = string.Empty;
        // A missing or unprotectable token only skips the server-side logout; local clearing below
        // still runs.
        try { accessToken = GetAccessToken(); }
        catch (InvalidOperationException) { }

        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            // Every exception from the server call is swallowed, including cancellation, so local
            // sign-out is never skipped.
            try
            {
                var url = new Uri(ValidateCloudBaseUri(_host.Settings.CloudRelay.CloudBaseUrl), "api/account/logout");
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                request.Content = JsonContent.Create(new { });
                using var _ = await _http.SendAsync(request, cancellationToken);
            }
            catch
            {
                // Local credential removal is the security-critical client action.
            }
        }

        // Clears offline grace, the account and the remembered desktop session, then saves,
        // whether or not the server call succeeded.
        _host.OfflineGrace.Clear();
        _host.Settings.ElsatiaAccount.Clear();
        new RememberedDesktopSessionStore(_host.Paths).Clear();
        await _host.SaveAsync();
    }

    /// <summary>
    /// 408, 429 and any status of 500 or above count as transient; for example 503 is transient and
    /// 404 is not.
    /// </summary>
    private static bool IsTransientStatusCode(System.Net.HttpStatusCode statusCode) => statusCode switch
    {
        System.Net.HttpStatusCode.RequestTimeout or
        (System.Net.HttpStatusCode)429 => true,
        _ => (int)statusCode >= 500
    };

    private static string ValidateEmail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException("Enter your Elsatia account email address.");
        try
        {
            var parsed = new System.Net.Mail.MailAddress(value.Trim());
            return parsed.Address;
        }
        catch (FormatException ex)
        {
            throw new InvalidOperationException("Enter a valid email address.", ex);
        }
    }

    private static string NormalizeAccessKey(string? value)
    {
        var key = new string((value ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        if (key.Length is < 8 or > 64)
            throw new InvalidOperationException("Enter the access key you were given.");
        return key;
    }

    private static string NormalizeCode(string? value)
    {
        // Non-digits are dropped rather than rejected, so "123 456" or "12-34-56" both become
        // "123456".
        var code = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        if (code.Length != 6)
            throw new InvalidOperationException("Enter the six-digit sign-in code from your email.");
        return code;
    }

    private static Uri ValidateCloudBaseUri(string? value)
    {
        // The configured value must be absolute HTTPS on the expected host and on the default or
        // 443 port.
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, ProductionCloudHost, StringComparison.OrdinalIgnoreCase)
            || (!uri.IsDefaultPort && uri.Port != 443))
            throw new InvalidOperationException("The cloud service must be https://api.relay.example.");
        // Any path in the setting is ignored; the fixed root ends with a slash, so relative paths
        // such as "api/account/me" append to it instead of replacing a segment.
        return new Uri("https://api.relay.example/", UriKind.Absolute);
    }

    private static async Task<string> CreateFailureMessageAsync(
        HttpResponseMessage response,
        string prefix,
        CancellationToken cancellationToken)
    {
        // The whole body is read and trimmed before truncation; a 1500-character body keeps its
        // first 1000 characters plus "...".
        var errorBody = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        if (errorBody.Length > MaxErrorBodyLength)
            errorBody = errorBody[..MaxErrorBodyLength] + "...";
        return string.IsNullOrWhiteSpace(errorBody)
            ? $"{prefix} (HTTP {(int)response.StatusCode})."
            : $"{prefix} (HTTP {(int)response.StatusCode}): {errorBody}";
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(ElsatiaAccountAuthService));
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so the client is disposed once.
        if (_disposed) return;
        _disposed = true;
        _http.Dispose();
        GC.SuppressFinalize(this);
    }
}

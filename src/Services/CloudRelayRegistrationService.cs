/*
 * Pairs this installation with the cloud relay service, binds its device proof key, checks online
 * that the pairing still holds, and removes it again, all over one HttpClient that does not follow
 * redirects and whose requests ValidateCloudBaseUri always points at one fixed HTTPS host. Every
 * method reads and writes the shared _host.Settings, persists it with _host.SaveAsync, and updates
 * offline grace and the exported credential bundle after a success. Registration saves the pairing
 * and protected device token before calling EnsureDeviceProofKeyBoundAsync, because the bind step
 * reads both back from settings and returns false when no pairing is stored. After Dispose, every
 * public method throws ObjectDisposedException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Registers this Server Manager installation with the cloud service, stores the resulting cloud
/// pairing, and performs online validation of the currently registered device.
/// </summary>
public sealed class CloudRelayRegistrationService : IDisposable
{
    /// <summary>
    /// The only host ValidateCloudBaseUri accepts. Configured and server-returned addresses must
    /// name it, and the returned base URI is rebuilt from this constant rather than from the input.
    /// </summary>
    private const string ProductionCloudHost = "api.relay.example";
    /// <summary>
    /// Sent in the registration request and required back exactly, by ordinal comparison, in
    /// ValidateRegistrationResponse.
    /// </summary>
    private const string ProductId = "server-manager";
    /// <summary>
    /// TrimToLength cuts by UTF-16 code units, so a 150-character name keeps only its first 100
    /// characters.
    /// </summary>
    private const int MaxDeviceNameLength = 100;
    /// <summary>
    /// ReadErrorBodyAsync appends "..." after cutting to this length, so a long error body can
    /// reach 1003 characters. RecordFailureAsync cuts to this length without the suffix.
    /// </summary>
    private const int MaxErrorBodyLength = 1000;

    /// <summary>
    /// Supplies the settings, license access token, offline grace state and paths that all the
    /// methods below share.
    /// </summary>
    private readonly AppHost _host;
    /// <summary>
    /// Created and owned by this instance and released only in Dispose. Every request in this class
    /// goes through it and picks up its default headers.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Checked by each public method through ThrowIfDisposed. ValidateCurrentDeviceAsync gets the
    /// check through the method it calls.
    /// </summary>
    private bool _disposed;

    public CloudRelayRegistrationService(AppHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));

        // Because redirects are not followed, a 3xx response reaches the calling code unchanged
        // and, not being a success status, goes down the error branches.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
        };

        // When this timeout elapses, SendAsync throws OperationCanceledException while the
        // caller's token is not cancelled. The `when` filters below rely on that difference to
        // tell a timeout from a caller cancellation.
        _http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30),
        };

        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.TryAddWithoutValidation(
            "User-Agent",
            "Elsatia-ServerManager/" + Application.ProductVersion
        );
    }

    /// <summary>
    /// Registers the current computer using the saved license access session. The returned device
    /// token is protected locally and cleared from the returned response.
    /// </summary>
    public async Task<CloudRelayRegistrationResponse> RegisterDeviceAsync(
        string deviceName,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Settings are normalized before any of them are read, and the same is done in the other
        // public methods.
        _host.Settings.Normalize();

        // Registration requires a verified license identity, and fails fast before any network
        // call when it is missing.
        if (!_host.Settings.License.HasVerifiedIdentity)
            throw new InvalidOperationException(
                "Activate the license with its matching purchase email before registering this PC.");

        // This call and the address, identity and key-pair steps below run outside the try block.
        // A failure there propagates without RecordFailureAsync setting "Registration failed".
        var accessToken = _host.LicenseActivation.GetAccessToken();

        // The resulting URI is always the fixed host root with a trailing slash, so the relative
        // path resolves to "/api/devices/register".
        var baseUri = ValidateCloudBaseUri(_host.Settings.CloudRelay.CloudBaseUrl);
        var requestUri = new Uri(baseUri, "api/devices/register");
        var normalizedDeviceName = NormalizeDeviceName(deviceName);
        // Both calls run before the request is built, and the request reads InstallationId and
        // DeviceFingerprint from this same CloudRelay settings object.
        DeviceIdentityService.EnsureIdentity(_host.Settings.CloudRelay);
        DeviceProofService.EnsureKeyPair(_host.Settings.CloudRelay);

        var request = new CloudRelayRegistrationRequest
        {
            ProductId = ProductId,
            DeviceName = normalizedDeviceName,
            MachineName = TrimToLength(Environment.MachineName, MaxDeviceNameLength),
            InstallationId = _host.Settings.CloudRelay.InstallationId,
            DeviceFingerprint = _host.Settings.CloudRelay.DeviceFingerprint,
            CustomerEmail = _host.Settings.License.CustomerEmail,
            LicenseId = _host.Settings.License.LicenseId,
            AppVersion = Application.ProductVersion,
            Platform = "Windows",
            Client = "Elsatia-ServerManager",
        };

        try
        {
            using var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri)
            {
                Content = JsonContent.Create(request),
            };
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            // ResponseHeadersRead returns once headers arrive. The body is read afterwards under
            // the same cancellation token.
            using var response = await _http.SendAsync(
                requestMessage,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken
            );

            // A 409 Conflict gets a fixed device-limit message. Any other failure includes the
            // trimmed error body when there is one.
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await ReadErrorBodyAsync(response, cancellationToken);
                throw new InvalidOperationException(
                    response.StatusCode == HttpStatusCode.Conflict
                        ? "The Server Manager two-computer limit has been reached. Revoke an old Server Manager device in Elsatia Cloud."
                        : string.IsNullOrWhiteSpace(errorBody)
                        ? $"Cloud registration failed with HTTP {(int)response.StatusCode}."
                        : $"Cloud registration failed with HTTP {(int)response.StatusCode}: {errorBody}"
                );
            }

            // A JSON body of null produces a null object here, and ValidateRegistrationResponse
            // rejects it together with a missing ID, a missing token or a wrong entitlement.
            var registration = await response.Content.ReadFromJsonAsync<CloudRelayRegistrationResponse>(cancellationToken);
            ValidateRegistrationResponse(registration);

            // A server-supplied address must pass the same checks as the configured one. A
            // rejected address throws into the general catch and is recorded as a failure.
            var returnedBaseUri = baseUri;
            if (!string.IsNullOrWhiteSpace(registration.CloudBaseUrl))
                returnedBaseUri = ValidateCloudBaseUri(registration.CloudBaseUrl);

            _host.Settings.CloudRelay.DeviceId = registration.DeviceId.Trim();
            // The token is stored only in protected form. SetDeviceToken also blanks the plaintext
            // field.
            CloudRelayCredentialService.SetDeviceToken(_host.Settings.CloudRelay, registration.DeviceToken);
            _host.Settings.CloudRelay.DeviceName = string.IsNullOrWhiteSpace(registration.DeviceName)
                ? normalizedDeviceName
                : TrimToLength(registration.DeviceName.Trim(), MaxDeviceNameLength);
            _host.Settings.CloudRelay.CloudBaseUrl = returnedBaseUri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
            _host.Settings.CloudRelay.RegisteredUtc = DateTimeOffset.UtcNow;
            _host.Settings.CloudRelay.RegistrationExpiresUtc = registration.ExpiresUtc;
            _host.Settings.CloudRelay.Enabled = true;
            _host.Settings.CloudRelay.LastStatus = "Registered";
            // ValidateRegistrationResponse has already required MaximumDevices to be 2, so this
            // yields 2. ActiveDevices is then kept within 0 through that maximum.
            _host.Settings.License.MaximumDevices = Math.Clamp(registration.MaximumDevices, 1, 2);
            _host.Settings.License.ActiveDevices = Math.Clamp(
                registration.ActiveDevices,
                0,
                _host.Settings.License.MaximumDevices);
            _host.Settings.License.LastValidatedUtc = DateTimeOffset.UtcNow;
            _host.Settings.CloudRelay.LastError = string.Empty;
            // The pairing is saved before the bind step because EnsureDeviceProofKeyBoundAsync
            // re-normalizes and reads it from settings. If the bind step then fails, the saved
            // pairing stays in place and the failure is recorded by the catch below.
            await _host.SaveAsync();

            await EnsureDeviceProofKeyBoundAsync(cancellationToken);
            // Offline grace is refreshed only after the bind step has returned without throwing.
            _host.OfflineGrace.RefreshFromOnlineValidation();

            // The offline bundle is only exported once the security-key bind has succeeded.
            await BundleCredentialStore.ExportAsync(_host.Settings);

            // The token is blanked in the returned object so the caller never receives it in
            // plaintext.
            registration.DeviceToken = string.Empty;
            return registration;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This branch handles the HttpClient's 30-second timeout, because the caller's token
            // was not the one cancelled. The timeout is recorded and then rethrown as a
            // TimeoutException.
            await RecordFailureAsync("Cloud registration timed out after 30 seconds.");
            throw new TimeoutException("Cloud registration timed out after 30 seconds.");
        }
        catch (OperationCanceledException)
        {
            // A cancellation requested by the caller is rethrown without recording a failure.
            throw;
        }
        catch (Exception ex)
        {
            // Every other failure, including one from the bind step or the bundle export, is
            // recorded in LastError and then rethrown unchanged.
            await RecordFailureAsync(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Registers the local device proof public key with the already-paired cloud device.
    /// </summary>
    public async Task<bool> EnsureDeviceProofKeyBoundAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        _host.Settings.Normalize();
        var relay = _host.Settings.CloudRelay;
        // The method returns false only when there is no pairing. It returns true after a verified
        // bind, and every other failure throws.
        if (!relay.IsPaired)
            return false;

        DeviceProofService.EnsureKeyPair(relay);
        // This call is authenticated with the stored device token, not the license access token
        // used for registration and validation.
        var deviceToken = CloudRelayCredentialService.GetDeviceToken(relay);
        var baseUri = ValidateCloudBaseUri(relay.CloudBaseUrl);
        // The device ID is escaped as a single path segment, so "a/b" becomes "a%2Fb" and cannot
        // add path levels.
        var requestUri = new Uri(
            baseUri,
            "api/devices/" + Uri.EscapeDataString(relay.DeviceId.Trim()) + "/proof-key/bind"
        );

        var request = new DeviceProofKeyBindRequest
        {
            DeviceKeyId = relay.DeviceKeyId,
            DevicePublicKey = relay.DevicePublicKey,
        };

        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri)
        {
            Content = JsonContent.Create(request),
        };
        requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        requestMessage.Headers.TryAddWithoutValidation("X-Elsatia-Device-Id", relay.DeviceId.Trim());
        // The proof headers are added last, once the URI, body and other headers are already set
        // on the message.
        DeviceProofService.ApplyProofHeaders(requestMessage, relay);

        using var response = await _http.SendAsync(
            requestMessage,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await ReadErrorBodyAsync(response, cancellationToken);
            var message = string.IsNullOrWhiteSpace(errorBody)
                ? $"Could not bind this PC security key (HTTP {(int)response.StatusCode})."
                : "Could not bind this PC security key: " + errorBody;

            // Failures are split by status. Transient statuses become HttpRequestException, 401
            // and 403 become UnauthorizedAccessException, and anything else becomes
            // InvalidOperationException.
            if (IsTransientStatusCode(response.StatusCode))
                throw new HttpRequestException(message);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new UnauthorizedAccessException(message);
            throw new InvalidOperationException(message);
        }

        var bindResponse = await response.Content
            .ReadFromJsonAsync<DeviceProofKeyBindResponse>(cancellationToken);
        // The response must echo the same device ID and key ID, compared after trimming and
        // ignoring case. A null body or any mismatch is rejected.
        if (bindResponse is null
            || !string.Equals(bindResponse.DeviceId?.Trim(), relay.DeviceId.Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(bindResponse.DeviceKeyId?.Trim(), relay.DeviceKeyId.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Elsatia Cloud returned an invalid device security-key response.");
        }

        // The bind time is saved and the bundle re-exported only after the response has been
        // checked.
        relay.DeviceProofBoundUtc = DateTimeOffset.UtcNow;
        relay.LastError = string.Empty;
        await _host.SaveAsync();
        await BundleCredentialStore.ExportAsync(_host.Settings);
        return true;
    }

    /// <summary>
    /// Validates the saved license and cloud device pairing. A valid result means Elsatia Cloud still
    /// lists this exact device among the license's registered devices.
    /// </summary>
    public async Task<CloudValidationResult> ValidateCurrentDeviceDetailedAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        _host.Settings.Normalize();
        var license = _host.Settings.License;
        var relay = _host.Settings.CloudRelay;

        // These checks use no network. Any missing activation, identity, subscription, pairing or
        // machine match, or a MaximumDevices other than exactly 2, returns Invalid at once.
        if (!license.IsActivated || !license.HasVerifiedIdentity || !license.HasSubscriptionAccess ||
            license.MaximumDevices != 2 || !relay.IsPaired || !DeviceIdentityService.MatchesCurrentMachine(relay))
        {
            return CloudValidationResult.Invalid(
                "This computer does not have a valid local Server Manager registration.");
        }

        // An expiry equal to the current time already counts as expired.
        if (relay.RegistrationExpiresUtc.HasValue && relay.RegistrationExpiresUtc.Value <= DateTimeOffset.UtcNow)
        {
            return CloudValidationResult.Invalid(
                "This computer's Elsatia Cloud registration has expired.");
        }

        string accessToken;
        try
        {
            // Only InvalidOperationException from this call is turned into an Invalid result.
            // Other exceptions propagate.
            accessToken = _host.LicenseActivation.GetAccessToken();
        }
        catch (InvalidOperationException ex)
        {
            return CloudValidationResult.Invalid(ex.Message);
        }

        // This call sits outside any try, so an invalid stored address throws instead of returning
        // a result.
        var baseUri = ValidateCloudBaseUri(relay.CloudBaseUrl);
        var requestUri = new Uri(baseUri, "api/devices");
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // Only transport errors and the client timeout become Unavailable results. A cancellation
        // requested by the caller propagates.
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            return CloudValidationResult.Unavailable(
                "Elsatia Cloud device validation is unreachable: " + ex.Message);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return CloudValidationResult.Unavailable("Elsatia Cloud device validation timed out.");
        }

        using (response)
        {
            // A rejected license session clears offline grace, sets ActiveDevices to zero and
            // saves before returning Invalid.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                _host.OfflineGrace.Clear();
                license.LastStatus = "Sign-in required";
                license.LastError = "The saved Server Manager license session is no longer valid.";
                license.ActiveDevices = 0;
                await _host.SaveAsync();
                return CloudValidationResult.Invalid(license.LastError);
            }

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await ReadErrorBodyAsync(response, cancellationToken);
                var message = string.IsNullOrWhiteSpace(errorBody)
                    ? $"Could not verify this registered PC (HTTP {(int)response.StatusCode})."
                    : "Could not verify this registered PC: " + errorBody;

                // Transient statuses leave the registration undecided, so they return Unavailable.
                // Other failures return Invalid, but unlike 401 and 403 they do not change the
                // saved state.
                if (IsTransientStatusCode(response.StatusCode))
                    return CloudValidationResult.Unavailable(message);

                return CloudValidationResult.Invalid(message);
            }

            // A JSON null body becomes an empty list, which means no device matches this one.
            var devices = await response.Content
                .ReadFromJsonAsync<List<CloudRegisteredDeviceSummary>>(cancellationToken)
                ?? [];

            var registered = devices.Any(device =>
                string.Equals(device.DeviceId?.Trim(), relay.DeviceId.Trim(), StringComparison.OrdinalIgnoreCase));

            // The count is clamped, so a list of 3 devices is stored as 2. The count and
            // LastValidatedUtc are saved on both outcomes below.
            license.ActiveDevices = Math.Clamp(devices.Count, 0, 2);
            license.LastValidatedUtc = DateTimeOffset.UtcNow;

            // When this device is missing from the list, offline grace is cleared and a status
            // asking for re-registration is saved.
            if (!registered)
            {
                _host.OfflineGrace.Clear();
                license.LastStatus = "PC registration required";
                license.LastError = "This computer is no longer registered to the Server Manager license.";
                await _host.SaveAsync();
                return CloudValidationResult.Invalid(license.LastError);
            }

            license.LastStatus = "Validated";
            license.LastError = string.Empty;
            relay.LastError = string.Empty;
            await _host.SaveAsync();
            _host.OfflineGrace.RefreshFromOnlineValidation();

            await BundleCredentialStore.ExportAsync(_host.Settings);
            return CloudValidationResult.Valid(string.Empty);
        }
    }

    /// <summary>Bool compatibility wrapper; transport errors throw instead of requiring re-registration.</summary>
    public async Task<bool> ValidateCurrentDeviceAsync(
        CancellationToken cancellationToken = default)
    {
        // An Unavailable result is turned into an exception, so a false return always means the
        // registration is actually invalid.
        var result = await ValidateCurrentDeviceDetailedAsync(cancellationToken);
        if (result.IsUnavailable)
            throw new InvalidOperationException(result.Message);
        return result.IsValid;
    }

    /// <summary>
    /// Removes this Server Manager device from Elsatia Cloud. A 404 or 410 is treated as completion because the
    /// desired remote end state—the device is absent—has already been reached.
    /// </summary>
    public async Task UnregisterDeviceAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        _host.Settings.Normalize();
        var relay = _host.Settings.CloudRelay;

        // When there is no device ID, local state is cleared without any request or access token.
        if (string.IsNullOrWhiteSpace(relay.DeviceId))
        {
            _host.OfflineGrace.Clear();
            relay.ClearPairing();
            new RememberedDesktopSessionStore(_host.Paths).Clear();
            await _host.SaveAsync();
            await BundleCredentialStore.ClearDeviceAsync();
            return;
        }

        // This call is made before anything is cleared locally, so if it throws, the pairing stays
        // in place.
        var accessToken = _host.LicenseActivation.GetAccessToken();

        var baseUri = ValidateCloudBaseUri(relay.CloudBaseUrl);
        var requestUri = new Uri(
            baseUri,
            "api/devices/" + Uri.EscapeDataString(relay.DeviceId.Trim())
        );

        using var request = new HttpRequestMessage(HttpMethod.Delete, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // These headers send the stored installation ID and fingerprint along with the DELETE
        // request.
        request.Headers.TryAddWithoutValidation("X-Elsatia-Installation-Id", relay.InstallationId);
        request.Headers.TryAddWithoutValidation("X-Elsatia-Device-Fingerprint", relay.DeviceFingerprint);

        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken
        );

        // A 404 or 410 is treated like a success and falls through to the same local clean-up.
        if (!response.IsSuccessStatusCode && response.StatusCode is not (HttpStatusCode.NotFound or HttpStatusCode.Gone))
        {
            var errorBody = await ReadErrorBodyAsync(response, cancellationToken);
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(errorBody)
                    ? $"Cloud device removal failed with HTTP {(int)response.StatusCode}."
                    : $"Cloud device removal failed with HTTP {(int)response.StatusCode}: {errorBody}"
            );
        }

        _host.OfflineGrace.Clear();
        relay.ClearPairing();
        new RememberedDesktopSessionStore(_host.Paths).Clear();
        // The count never goes below zero, so a value of 0 stays 0.
        _host.Settings.License.ActiveDevices = Math.Max(
            0,
            _host.Settings.License.ActiveDevices - 1);
        _host.Settings.License.LastValidatedUtc = DateTimeOffset.UtcNow;
        await _host.SaveAsync();
        await BundleCredentialStore.ClearDeviceAsync();
    }

    /// <summary>
    /// Transient means 408, 429 or any status of 500 or above. Callers use this to tell Unavailable
    /// from Invalid results and HttpRequestException from other exceptions.
    /// </summary>
    private static bool IsTransientStatusCode(HttpStatusCode statusCode)
    {
        return statusCode is HttpStatusCode.RequestTimeout or (HttpStatusCode)429
            || (int)statusCode >= 500;
    }

    private static Uri ValidateCloudBaseUri(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri))
            throw new InvalidOperationException("The cloud relay address is missing or invalid.");

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The cloud relay address must use HTTPS.");

        if (!string.Equals(uri.Host, ProductionCloudHost, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "The cloud relay host must be api.relay.example.");

        // The default HTTPS port and an explicit 443 both pass, while a port such as 8443 is
        // rejected.
        if (!uri.IsDefaultPort && uri.Port != 443)
            throw new InvalidOperationException("The cloud relay address must use HTTPS port 443.");

        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new InvalidOperationException("The cloud relay address cannot contain credentials, a query, or a fragment.");

        return new Uri(Uri.UriSchemeHttps + "://" + ProductionCloudHost + "/", UriKind.Absolute);
    }

    private static void ValidateRegistrationResponse(CloudRelayRegistrationResponse? registration)
    {
        if (registration is null)
            throw new InvalidOperationException("Cloud registration returned an empty response.");

        if (string.IsNullOrWhiteSpace(registration.DeviceId))
            throw new InvalidOperationException("Cloud registration did not return a device ID.");

        if (string.IsNullOrWhiteSpace(registration.DeviceToken))
            throw new InvalidOperationException("Cloud registration did not return a device token.");

        // The product ID must match exactly, MaximumDevices must be 2, and ActiveDevices must be
        // between 1 and that maximum. For example, 3 of 2 fails.
        if (!string.Equals(registration.ProductId, ProductId, StringComparison.Ordinal)
            || registration.MaximumDevices != 2
            || registration.ActiveDevices < 1
            || registration.ActiveDevices > registration.MaximumDevices)
        {
            throw new InvalidOperationException(
                "Cloud registration did not return the Server Manager two-computer entitlement.");
        }
    }

    /// <summary>
    /// A blank name falls back to the machine name. Either value is trimmed and then cut to 100
    /// characters.
    /// </summary>
    private static string NormalizeDeviceName(string deviceName)
    {
        return TrimToLength(
            string.IsNullOrWhiteSpace(deviceName) ? Environment.MachineName : deviceName.Trim(),
            MaxDeviceNameLength
        );
    }

    /// <summary>
    /// Null and empty values are returned unchanged, so a null input comes back as null.
    /// </summary>
    private static string TrimToLength(string value, int maximumLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maximumLength)
            return value;

        return value[..maximumLength];
    }

    private static async Task<string> ReadErrorBodyAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // The body is read in full before it is trimmed and cut to length.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        body = body.Trim();

        if (body.Length > MaxErrorBodyLength)
            body = body[..MaxErrorBodyLength] + "...";

        return body;
    }

    /// <summary>
    /// The failure is recorded on the relay settings, not the license settings, and the message is
    /// cut to 1000 characters.
    /// </summary>
    private async Task RecordFailureAsync(string message)
    {
        _host.Settings.CloudRelay.LastStatus = "Registration failed";
        _host.Settings.CloudRelay.LastError = TrimToLength(message.Trim(), MaxErrorBodyLength);
        try
        {
            // If saving fails, that error is dropped so the caller still sees the original
            // failure.
            await _host.SaveAsync();
        }
        catch
        {
            // Preserve the original registration failure for the caller.
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(CloudRelayRegistrationService));
    }

    public void Dispose()
    {
        // Repeated calls return early, so the HttpClient is disposed only once.
        if (_disposed)
            return;

        _disposed = true;
        _http.Dispose();
        GC.SuppressFinalize(this);
    }
}

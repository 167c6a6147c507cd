/*
 * Activates the product license against one fixed HTTPS cloud host, either with an email and
 * license key or with a bearer account token, and stores the outcome in the host's settings. Both
 * activation paths check their input and build a request carrying this machine's name and the app
 * version. They send it through one shared HttpClient, then pass the reply through
 * ReadActivationAsync for status and field checks and ApplyActivationAsync to persist it. Failures
 * after the request starts are written to the license status by RecordFailureAsync and then
 * rethrown. GetAccessToken later reads the protected token back, and DeactivateLocalAsync clears
 * license, pairing and account state.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mail;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class LicenseActivationService : IDisposable
{
    /// <summary>
    /// The only host ValidateCloudBaseUri accepts, compared ignoring case.
    /// </summary>
    private const string ProductionCloudHost = "api.relay.example";
    private const string ProductId = "server-manager";
    /// <summary>
    /// Cap on how much of a failed response body goes into an exception message; see
    /// ReadErrorBodyAsync.
    /// </summary>
    private const int MaxErrorBodyLength = 1000;

    private readonly AppHost _host;
    private readonly HttpClient _http;
    /// <summary>
    /// Set once by Dispose; ThrowIfDisposed checks it at the start of both activation methods,
    /// GetAccessToken and DeactivateLocalAsync.
    /// </summary>
    private bool _disposed;

    public LicenseActivationService(AppHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;

        // Redirects are not followed, so a 3xx reply reaches ReadActivationAsync as a non-success
        // status and is reported as an HTTP failure instead of being re-sent elsewhere.
        HttpClientHandler handler = new()
        {
            AllowAutoRedirect = false
        };
        // The 30-second timeout is the figure quoted in the timeout messages of both activation
        // methods.
        _http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.TryAddWithoutValidation(
            "User-Agent",
            "Elsatia-ServerManager/" + Application.ProductVersion);
    }

    public async Task<LicenseActivationResponse> ActivateAsync(
        string email,
        string licenseKey,
        int requestedDeviceLimit,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // These input checks run before the try block, so a bad email, key or device limit throws
        // without being recorded by RecordFailureAsync.
        email = ValidateEmail(email);
        licenseKey = NormalizeLicenseKey(licenseKey);
        ValidateRequestedDeviceLimit(requestedDeviceLimit);
        // Settings are normalized before the cloud base URL is read from them.
        _host.Settings.Normalize();
        // ValidateCloudBaseUri returns a base ending in a slash, so the relative path is appended
        // to it instead of replacing its last segment.
        Uri requestUri = new(ValidateCloudBaseUri(_host.Settings.CloudRelay.CloudBaseUrl), "api/licenses/activate");

        LicenseActivationRequest request = new()
        {
            ProductId = ProductId,
            Email = email,
            LicenseKey = licenseKey,
            RequestedDeviceLimit = requestedDeviceLimit,
            MachineName = Environment.MachineName,
            AppVersion = Application.ProductVersion,
            Platform = "Windows",
            Client = "Elsatia-ServerManager"
        };

        try
        {
            using HttpResponseMessage response = await _http.PostAsJsonAsync(
                requestUri,
                request,
                cancellationToken).ConfigureAwait(false);
            // ReadActivationAsync throws on a non-success status or an unacceptable body, so
            // nothing is saved unless every check passed.
            LicenseActivationResponse activation = await ReadActivationAsync(
                response,
                email,
                requestedDeviceLimit,
                cancellationToken).ConfigureAwait(false);
            await ApplyActivationAsync(activation, email).ConfigureAwait(false);
            return activation;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation without the caller's token being cancelled is how the HttpClient
            // timeout surfaces, so it is recorded and turned into a TimeoutException. A
            // cancellation the caller asked for passes through the next catch unrecorded.
            await RecordFailureAsync("License activation timed out after 30 seconds.").ConfigureAwait(false);
            throw new TimeoutException("License activation timed out after 30 seconds.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, including HTTP errors, response validation and save or export
            // errors, is stored as LastError and rethrown unchanged.
            await RecordFailureAsync(ex.Message).ConfigureAwait(false);
            throw;
        }
    }

    public async Task<LicenseActivationResponse> ActivateWithAccountAsync(
        string accountAccessToken,
        int requestedDeviceLimit,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ValidateRequestedDeviceLimit(requestedDeviceLimit);
        // The account token is the only credential on this path; no email or license key is sent.
        if (string.IsNullOrWhiteSpace(accountAccessToken))
        {
            throw new InvalidOperationException("The Elsatia account session is missing.");
        }

        _host.Settings.Normalize();
        Uri requestUri = new(
            ValidateCloudBaseUri(_host.Settings.CloudRelay.CloudBaseUrl),
            "api/account/products/activate");
        ElsatiaAccountProductActivationRequest request = new()
        {
            ProductId = ProductId,
            RequestedDeviceLimit = requestedDeviceLimit,
            MachineName = Environment.MachineName,
            AppVersion = Application.ProductVersion,
            Platform = "Windows",
            Client = "Elsatia-ServerManager"
        };

        try
        {
            using HttpRequestMessage httpRequest = new(HttpMethod.Post, requestUri)
            {
                Content = JsonContent.Create(request)
            };
            // The token is trimmed before it is sent as a Bearer credential.
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                accountAccessToken.Trim());

            using HttpResponseMessage response = await _http.SendAsync(
                httpRequest,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            // ResponseHeadersRead returns once headers arrive, so the body is read here while the
            // response is still undisposed. A null requested email skips the email-match check,
            // and the stored email is the one the service returns.
            LicenseActivationResponse activation = await ReadActivationAsync(
                response,
                null,
                requestedDeviceLimit,
                cancellationToken).ConfigureAwait(false);
            await ApplyActivationAsync(activation, activation.CustomerEmail).ConfigureAwait(false);
            return activation;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            await RecordFailureAsync("Elsatia account activation timed out after 30 seconds.")
                .ConfigureAwait(false);
            throw new TimeoutException("Elsatia account activation timed out after 30 seconds.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            await RecordFailureAsync(ex.Message).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Returns the decrypted token saved by ApplyActivationAsync. It throws when the normalized
    /// license is not marked activated or when unprotecting yields a blank value.
    /// </summary>
    public string GetAccessToken()
    {
        ThrowIfDisposed();
        LicenseSettings license = _host.Settings.License;
        license.Normalize();
        if (!license.IsActivated)
        {
            throw new InvalidOperationException("Activate a valid ValnoVik license before registering this PC.");
        }

        string token = SecretProtectionService.Unprotect(license.ProtectedAccessToken);
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("The saved license access token is missing.");
        }

        return token;
    }

    /// <summary>
    /// Clears offline grace, license, relay pairing, account data and remembered desktop sessions
    /// in memory before saving and exporting. If the save throws, the export does not run, yet the
    /// in-memory state is already cleared.
    /// </summary>
    public async Task DeactivateLocalAsync()
    {
        ThrowIfDisposed();
        _host.OfflineGrace.Clear();
        _host.Settings.License.Clear();
        _host.Settings.CloudRelay.ClearPairing();
        _host.Settings.ElsatiaAccount.Clear();
        new RememberedDesktopSessionStore(_host.Paths).Clear();
        await _host.SaveAsync().ConfigureAwait(false);
        await BundleCredentialStore.ExportAsync(_host.Settings).ConfigureAwait(false);
    }

    /// <summary>
    /// A non-success status becomes an InvalidOperationException carrying the status code and, when
    /// present, the trimmed and capped body, such as "HTTP 403: ...". A success body is parsed as
    /// JSON and checked by ValidateActivationResponse, which throws on null, so the null-forgiving
    /// return only sees a checked object.
    /// </summary>
    private async Task<LicenseActivationResponse> ReadActivationAsync(
        HttpResponseMessage response,
        string? requestedEmail,
        int requestedDeviceLimit,
        CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            string error = await ReadErrorBodyAsync(response, cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(error)
                    ? $"License activation failed with HTTP {(int)response.StatusCode}."
                    : $"License activation failed with HTTP {(int)response.StatusCode}: {error}");
        }

        LicenseActivationResponse? activation = await response.Content
            .ReadFromJsonAsync<LicenseActivationResponse>(cancellationToken)
            .ConfigureAwait(false);
        ValidateActivationResponse(activation, requestedEmail, requestedDeviceLimit);
        return activation!;
    }

    /// <summary>
    /// Copies the checked response into the license settings, trimming text fields and stamping
    /// LastValidatedUtc with the current UTC time. The access token is stored only in protected
    /// form.
    /// </summary>
    private async Task ApplyActivationAsync(
        LicenseActivationResponse activation,
        string? fallbackEmail)
    {
        LicenseSettings license = _host.Settings.License;
        license.CustomerEmail = string.IsNullOrWhiteSpace(activation.CustomerEmail)
            ? ValidateEmail(fallbackEmail!)
            : ValidateEmail(activation.CustomerEmail);
        license.LicenseId = activation.LicenseId.Trim();
        license.Plan = activation.Plan.Trim();
        // The clamps keep stored counts in range: with a maximum of 2, an active count of 5 would
        // be stored as 2 and -1 as 0.
        license.MaximumDevices = Math.Clamp(activation.MaximumDevices, 1, 2);
        license.ActiveDevices = Math.Clamp(activation.ActiveDevices, 0, license.MaximumDevices);
        license.EmailVerified = activation.EmailVerified;
        license.BillingManaged = activation.BillingManaged;
        license.SubscriptionStatus = activation.SubscriptionStatus.Trim();
        license.CurrentPeriodEndUtc = activation.CurrentPeriodEndUtc;
        license.CancelAtPeriodEnd = activation.CancelAtPeriodEnd;
        license.LastValidatedUtc = DateTimeOffset.UtcNow;
        license.ExpiresUtc = activation.ExpiresUtc;
        license.ProtectedAccessToken = SecretProtectionService.Protect(activation.AccessToken);
        license.LastStatus = "Activated";
        license.LastError = string.Empty;

        // A cloud base named by the service must pass the same host check, and what is stored is
        // the scheme and authority of the validated base, with no path or trailing slash.
        if (!string.IsNullOrWhiteSpace(activation.CloudBaseUrl))
        {
            Uri cloudUri = ValidateCloudBaseUri(activation.CloudBaseUrl);
            _host.Settings.CloudRelay.CloudBaseUrl = cloudUri.GetLeftPart(UriPartial.Authority);
        }

        // Save runs before export, so a failed save skips the export and reaches the caller's
        // catch, which records it.
        await _host.SaveAsync().ConfigureAwait(false);
        await BundleCredentialStore.ExportAsync(_host.Settings).ConfigureAwait(false);
    }

    /// <summary>
    /// Any value other than 2 is rejected, matching the entitlement ValidateActivationResponse
    /// demands.
    /// </summary>
    private static void ValidateRequestedDeviceLimit(int requestedDeviceLimit)
    {
        if (requestedDeviceLimit != 2)
        {
            throw new InvalidOperationException("ValnoVik uses a two-computer device allowance.");
        }
    }

    /// <summary>
    /// Parses the trimmed value with MailAddress and returns only its Address part, so a
    /// display-name form comes back as the bare address. A parse failure becomes an
    /// InvalidOperationException with the FormatException as its inner exception.
    /// </summary>
    private static string ValidateEmail(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("Enter a valid customer email address.");
        }

        try
        {
            MailAddress address = new(value.Trim());
            return address.Address;
        }
        catch (FormatException ex)
        {
            throw new InvalidOperationException("Enter a valid customer email address.", ex);
        }
    }

    /// <summary>
    /// Trims and upper-cases the key, then requires 12 to 100 characters. For example, "
    /// abcd-efgh-ijkl " becomes "ABCD-EFGH-IJKL", 14 characters, and passes, while "abc123" fails.
    /// </summary>
    private static string NormalizeLicenseKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("Enter a license key.");
        }

        string key = value.Trim().ToUpperInvariant();
        if (key.Length is < 12 or > 100)
        {
            throw new InvalidOperationException("The license key format is not valid.");
        }

        return key;
    }

    /// <summary>
    /// Accepts only an absolute https URI on the production host at port 443. On success it returns
    /// a fixed base URI instead of the parsed one, so any path or query in the setting is dropped.
    /// </summary>
    private static Uri ValidateCloudBaseUri(string value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            !Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, ProductionCloudHost, StringComparison.OrdinalIgnoreCase) ||
            !uri.IsDefaultPort && uri.Port != 443)
        {
            throw new InvalidOperationException("The cloud service must be https://api.relay.example.");
        }

        return new Uri("https://api.relay.example/", UriKind.Absolute);
    }

    /// <summary>
    /// Checks run in order: required fields present, a well-formed returned email, which must equal
    /// a requested email ignoring case, verified email, exact product id with a device maximum of 2
    /// equal to the request, subscription state, then an active count from 0 to the maximum. The
    /// first failing check throws.
    /// </summary>
    private static void ValidateActivationResponse(
        LicenseActivationResponse? activation,
        string? requestedEmail,
        int requestedDeviceLimit)
    {
        if (activation is null ||
            string.IsNullOrWhiteSpace(activation.AccessToken) ||
            string.IsNullOrWhiteSpace(activation.LicenseId) ||
            string.IsNullOrWhiteSpace(activation.CustomerEmail))
        {
            throw new InvalidOperationException("License activation returned an invalid response.");
        }

        string returnedEmail = ValidateEmail(activation.CustomerEmail);
        if (!string.IsNullOrWhiteSpace(requestedEmail) &&
            !string.Equals(returnedEmail, ValidateEmail(requestedEmail), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The purchase email does not match this license key.");
        }

        if (!activation.EmailVerified)
        {
            throw new InvalidOperationException("The Elsatia account email address has not been verified.");
        }

        if (!string.Equals(activation.ProductId, ProductId, StringComparison.Ordinal) ||
            activation.MaximumDevices != 2 ||
            activation.MaximumDevices != requestedDeviceLimit)
        {
            throw new InvalidOperationException("Elsatia Cloud did not return the Server Manager two-computer entitlement.");
        }

        // Subscription state matters only for billing-managed licenses. For those, "active",
        // "trialing" and "past_due_grace" are accepted in any casing, and any other value,
        // including an empty one, fails.
        if (activation.BillingManaged &&
            !string.Equals(activation.SubscriptionStatus, "active", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(activation.SubscriptionStatus, "trialing", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(activation.SubscriptionStatus, "past_due_grace", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The ValnoVik subscription is not active.");
        }

        if (activation.ActiveDevices < 0 ||
            activation.ActiveDevices > activation.MaximumDevices)
        {
            throw new InvalidOperationException("The license returned an invalid active-device count.");
        }
    }

    /// <summary>
    /// A 1500-character body comes back as its first 1000 characters plus "..."; a body of 1000 or
    /// fewer is returned whole after trimming.
    /// </summary>
    private static async Task<string> ReadErrorBodyAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        string value = (await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
        return value.Length <= MaxErrorBodyLength ? value : value[..MaxErrorBodyLength] + "...";
    }

    /// <summary>
    /// Sets the failure status in memory and tries to save. A save failure is swallowed so the
    /// caller still rethrows the activation error, and the in-memory status is changed either way.
    /// </summary>
    private async Task RecordFailureAsync(string message)
    {
        _host.Settings.License.LastStatus = "Activation failed";
        _host.Settings.License.LastError = message.Trim();
        try
        {
            await _host.SaveAsync().ConfigureAwait(false);
        }
        catch
        {
            // Preserve the original activation error for the operator.
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(LicenseActivationService));
        }
    }

    /// <summary>
    /// Repeated calls return early, so the client is disposed once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _http.Dispose();
        GC.SuppressFinalize(this);
    }
}

/*
 * Asks the cloud relay for a short-lived six-digit code that lets another client pair with this
 * already registered Windows device. The request is authenticated with the stored device token,
 * device-id headers and proof headers from DeviceProofService. A valid code and its expiry are
 * written into the relay settings and saved through the host before being returned.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class CloudPairingCodeService : IDisposable
{
    /// <summary>
    /// One static client serves every instance with a 30-second timeout. Dispose is therefore left
    /// empty and does not close it.
    /// </summary>
    private static readonly HttpClient SharedClient = SharedHttp.Create(true, TimeSpan.FromSeconds(30));
    private readonly AppHost _host;
    private readonly HttpClient _http = SharedClient;

    public CloudPairingCodeService(AppHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
    }

    public async Task<CloudPairingCodeResponse> CreateAsync(string displayName, CancellationToken cancellationToken = default)
    {
        _host.Settings.Normalize();
        CloudRelaySettings relay = _host.Settings.CloudRelay;
        // The call needs a paired device with a device token. Either one missing throws before any
        // network traffic.
        if (!relay.IsPaired)
        {
            throw new InvalidOperationException("Register this Windows machine with Elsatia Cloud first.");
        }
        string deviceToken = CloudRelayCredentialService.GetDeviceToken(relay);
        if (string.IsNullOrWhiteSpace(deviceToken))
        {
            throw new InvalidOperationException("The cloud device token is missing.");
        }
        string deviceId = relay.DeviceId.Trim();
        // The device id is escaped so characters such as '/' or '?' stay inside one path segment.
        Uri endpoint = new($"https://api.relay.example/api/devices/{Uri.EscapeDataString(deviceId)}/pairing-codes");
        using HttpRequestMessage request = new(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(new { DisplayName = string.IsNullOrWhiteSpace(displayName) ? "iPhone" : displayName.Trim() })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        request.Headers.TryAddWithoutValidation("X-Elsatia-Device-Id", deviceId);
        request.Headers.TryAddWithoutValidation("X-Elsatia-Client", "Elsatia-ServerManager-Windows");
        DeviceProofService.ApplyProofHeaders(request, relay);
        using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The raw response body is put into the message so server-side errors reach the
            // caller.
            throw new InvalidOperationException($"Pairing code request failed with HTTP {(int)response.StatusCode}: {body}");
        }
        CloudPairingCodeResponse? pairing = await response.Content.ReadFromJsonAsync<CloudPairingCodeResponse>(cancellationToken);
        // The code must be exactly six ASCII digits and must not already have expired. For
        // example, "12345" and "12a456" are both rejected.
        if (pairing is null || pairing.PairingCode.Length != 6 || pairing.PairingCode.Any(character => !char.IsAsciiDigit(character)) || pairing.ExpiresUtc <= DateTimeOffset.UtcNow)
        {
            throw new InvalidOperationException("Elsatia Cloud returned an invalid pairing code.");
        }
        relay.PairingCode = pairing.PairingCode;
        relay.PairingCodeExpiresUtc = pairing.ExpiresUtc;
        await _host.SaveAsync();
        return pairing;
    }

    public void Dispose()
    {
    }
}

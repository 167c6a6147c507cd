using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// The bind and public addresses a server stores in its settings ("bindIp", "publicIp").
/// </summary>
public static class ServerNetworkAddressService
{
    private const string AnyAddress = "0.0.0.0";

    /// <summary>
    /// All interfaces and loopback first, then the IPv4 addresses of the adapters that are up.
    /// </summary>
    public static IReadOnlyList<string> GetSelectableBindAddresses()
    {
        var addresses = new List<string> { AnyAddress, IPAddress.Loopback.ToString() };
        foreach (var address in GetLocalAddresses())
        {
            var text = address.ToString();
            if (address.AddressFamily == AddressFamily.InterNetwork && !addresses.Contains(text))
            {
                addresses.Add(text);
            }
        }

        return addresses;
    }

    /// <summary>
    /// A blank bind address means all interfaces; a blank public address stays blank. Both must
    /// be literal IP addresses, and the public one must be a concrete address.
    /// </summary>
    public static bool TryValidate(string? bindIp, string? publicIp, out string resolvedBindIp, out string resolvedPublicIp, out string error)
    {
        resolvedBindIp = string.IsNullOrWhiteSpace(bindIp) ? AnyAddress : bindIp.Trim();
        resolvedPublicIp = (publicIp ?? string.Empty).Trim();

        if (!IPAddress.TryParse(resolvedBindIp, out var bind))
        {
            error = $"The bind IP '{resolvedBindIp}' is not a valid IP address. Use 0.0.0.0 for all network adapters.";
            return false;
        }

        resolvedBindIp = bind.ToString();

        if (resolvedPublicIp.Length > 0)
        {
            if (!IPAddress.TryParse(resolvedPublicIp, out var @public))
            {
                error = $"The public IP '{resolvedPublicIp}' is not a valid IP address. Leave it empty if unsure.";
                return false;
            }

            if (@public.Equals(IPAddress.Any) || @public.Equals(IPAddress.IPv6Any) || IPAddress.IsLoopback(@public))
            {
                error = $"The public IP '{resolvedPublicIp}' is not an address other players can reach. Leave it empty if unsure.";
                return false;
            }

            resolvedPublicIp = @public.ToString();
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// True for the all-interfaces and loopback addresses, and for an address an active adapter
    /// holds.
    /// </summary>
    public static bool IsAssignedLocally(string? ip)
    {
        if (!IPAddress.TryParse((ip ?? string.Empty).Trim(), out var address))
        {
            return false;
        }

        if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any) || IPAddress.IsLoopback(address))
        {
            return true;
        }

        return GetLocalAddresses().Any(local => local.Equals(address));
    }

    public static string GetBindIp(ServerInstance server)
        => server.Settings.TryGetValue("bindIp", out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : AnyAddress;

    public static string GetPublicIp(ServerInstance server)
        => server.Settings.TryGetValue("publicIp", out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : string.Empty;

    private static IEnumerable<IPAddress> GetLocalAddresses()
    {
        NetworkInterface[] adapters;
        try
        {
            adapters = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            yield break;
        }

        // Mono reports many Linux adapters as Unknown rather than Up, so only Down is skipped.
        foreach (var adapter in adapters.Where(adapter => adapter.OperationalStatus != OperationalStatus.Down))
        {
            foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
            {
                yield return unicast.Address;
            }
        }
    }
}

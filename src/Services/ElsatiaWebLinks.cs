/*
 * Holds the fixed site addresses and launches a URL through the shell only if it is absolute https
 * on one of two exact hosts.
 */
using System.Diagnostics;

namespace ValnoVik.Services;

/// <summary>
/// Every trusted web destination the build is allowed to launch.
/// </summary>
public static class ElsatiaWebLinks {
  public const string PurchaseUrl = "https://vendor.example/servermanager.html#subscribe";
  public const string PrivacyUrl = "https://vendor.example/privacy/";
  public const string TermsUrl = "https://vendor.example/terms/";
  public const string SupportUrl = "https://vendor.example/support.html";

  /// <summary>
  /// Only scheme and host are checked, so path, query and port do not matter; other subdomains fail
  /// the exact host match.
  /// </summary>
  public static bool IsAllowed(string? url) {
    if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) {
      return false;
    }
    if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) {
      return false;
    }
    return string.Equals(uri.Host, "vendor.example", StringComparison.OrdinalIgnoreCase)
        || string.Equals(uri.Host, "www.vendor.example", StringComparison.OrdinalIgnoreCase);
  }

  public static bool TryOpen(string url, out string error) {
    error = string.Empty;
    if (!IsAllowed(url)) {
      error = "This link is not an Elsatia Studios address.";
      return false;
    }
    // Any failure to start the browser comes back through error with the URL, never as an
    // exception.
    try {
      Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
      return true;
    } catch (Exception ex) {
      error = $"Could not open your browser. Visit {url} manually. ({ex.Message})";
      return false;
    }
  }
}

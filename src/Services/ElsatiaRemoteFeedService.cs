using System.Text.Json;

namespace ValnoVik.Services;

/// <summary>
/// What the update feed currently offers for a product. Parsed separately from
/// network I/O so the UI's behavior is unit-testable without a live feed.
/// </summary>
public sealed record ElsatiaRemoteFeedInfo(bool Available, string Version, string PublishedAt, string Error);

/// Reads the public release feed so the bundle can notice a newer Elsatia Remote build
/// and offer an online update for it.
public static class ElsatiaRemoteFeedService {
  public const string FeedUrl = "https://api3.vendor.example/api/updates/elsatia-remote";

  // An unreachable/garbled feed is a normal "no info", not an error, so a
  // caller polling this can ignore failures rather than surfacing noise.
  public static async Task<ElsatiaRemoteFeedInfo> FetchAsync(
      HttpClient? client = null,
      CancellationToken cancellationToken = default) {
    // Only a client created here is disposed; a caller-supplied client stays alive for reuse
    // across polls.
    bool owned = client is null;
    client ??= new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    try {
      using var request = new HttpRequestMessage(HttpMethod.Get, FeedUrl);
      // Asks intermediaries not to serve a cached copy, so a just-published release shows up on
      // the next check.
      request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
      using var response = await client.SendAsync(request, cancellationToken);
      if (!response.IsSuccessStatusCode) {
        return new ElsatiaRemoteFeedInfo(false, "", "", $"Update feed returned HTTP {(int)response.StatusCode}");
      }

      string body = await response.Content.ReadAsStringAsync(cancellationToken);
      return Parse(body);
    } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException) {
      return new ElsatiaRemoteFeedInfo(false, "", "", "Update feed unreachable");
    } finally {
      if (owned) {
        client.Dispose();
      }
    }
  }

  /// <summary>
  /// Parse errors become a non-available result with a message; this never throws for malformed
  /// JSON, only returns.
  /// </summary>
  public static ElsatiaRemoteFeedInfo Parse(string json) {
    try {
      using var document = JsonDocument.Parse(json);
      var root = document.RootElement;
      string productId = root.TryGetProperty("productId", out var productElement)
          ? productElement.GetString() ?? ""
          : "";
      // Only a literal JSON true counts; "true" as a string or 1 leaves the release unavailable.
      bool available = root.TryGetProperty("available", out var availableElement)
          && availableElement.ValueKind == JsonValueKind.True;
      string version = root.TryGetProperty("version", out var versionElement)
          ? versionElement.GetString() ?? ""
          : "";
      string publishedAt = root.TryGetProperty("publishedAt", out var publishedElement)
          ? publishedElement.GetString() ?? ""
          : "";
      // Rejects a feed that answers for a different product, even if it looks well formed.
      if (!string.Equals(productId, "elsatia-remote", StringComparison.Ordinal)) {
        return new ElsatiaRemoteFeedInfo(false, "", "", "Unexpected update feed");
      }
      // A published version that Version cannot parse is treated as no release, so IsNewer never
      // sees it.
      if (!available || !Version.TryParse(version, out _)) {
        return new ElsatiaRemoteFeedInfo(false, "", "", "No Elsatia Remote release is published");
      }
      return new ElsatiaRemoteFeedInfo(true, version, publishedAt, "");
    } catch (Exception ex) when (ex is JsonException or InvalidOperationException) {
      return new ElsatiaRemoteFeedInfo(false, "", "", "Unreadable update feed");
    }
  }

  /// True when a known-newer Elsatia Remote build is published. A malformed version on either
  /// side never counts as "newer" — never nags about something we can't compare.
  public static bool IsNewer(string latest, string installed) {
    if (!Version.TryParse(latest, out var latestVersion)) {
      return false;
    }
    if (string.IsNullOrWhiteSpace(installed)) {
      // No local install to be "newer than"; the caller decides what to do about that.
      return false;
    }
    // Drops build metadata, prerelease tags or trailing text, e.g. "1.22.5-beta+abc" compares as
    // "1.22.5".
    string cleaned = installed.Split(new[] { '+', '-', ' ' })[0];
    if (!Version.TryParse(cleaned, out var installedVersion)) {
      return false;
    }
    return Normalize(latestVersion) > Normalize(installedVersion);
  }

  public static string Describe(ElsatiaRemoteFeedInfo feed, string installed) {
    if (!feed.Available) {
      return feed.Error;
    }
    // An unparseable or empty date just omits the "(published ...)" suffix rather than failing.
    string published = DateTimeOffset.TryParse(feed.PublishedAt, out var when)
        ? $" (published {when:yyyy-MM-dd})"
        : "";
    if (!IsNewer(feed.Version, installed)) {
      return $"Elsatia Remote {feed.Version}{published}";
    }
    return $"Elsatia Remote {feed.Version}{published} - update available (installed {installed})";
  }

  private static Version Normalize(Version v) =>
      // .NET Version treats missing Build/Revision as -1, which would make "1.22.5" compare
      // as *less than* "1.22.5.0" in a naive > check. Normalize so absent trailing components
      // compare equal to explicit zero ones.
      new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}

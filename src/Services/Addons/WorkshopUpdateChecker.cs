/*
 * Fetches Steam Workshop item metadata from the public Steam Web API and compares each item's
 * remote update time with a locally known time. CheckAsync filters the ids, posts them in batches
 * of up to 100, and passes each JSON reply to Parse. Parse builds one status per returned item and
 * needs no network access.
 */
using System.Net.Http;
using System.Text.Json;

namespace ValnoVik.Services.Addons;

/// <summary>
/// Reads Steam Workshop time_updated values from the official (no-key) public metadata
/// endpoint and tells the operator WHICH installed mods are out of date.
/// </summary>
public sealed record WorkshopUpdateStatus(
    string WorkshopId,
    string Title,
    DateTimeOffset? RemoteUpdatedUtc,
    DateTimeOffset? LocalUpdatedUtc,
    bool Found,
    bool UpdateAvailable);

public static class WorkshopUpdateChecker
{
    public const string Endpoint = "https://api.steampowered.com/ISteamRemoteStorage/GetPublishedFileDetails/v1/";

    /// <summary>
    /// One shared client serves every call, and each request times out after 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task<List<WorkshopUpdateStatus>> CheckAsync(
        IReadOnlyDictionary<string, DateTimeOffset?> localUpdatedById,
        CancellationToken cancellationToken = default)
    {
        // Only non-empty, all-digit ids are sent, each just once, and any other keys are left out
        // of the results.
        var ids = localUpdatedById.Keys.Where(id => id.Length > 0 && id.All(char.IsDigit)).Distinct().ToList();
        var results = new List<WorkshopUpdateStatus>();

        foreach (var chunk in ids.Chunk(100))
        {
            // The form carries itemcount plus publishedfileids[0], publishedfileids[1] and so on,
            // so a batch of 3 ids sends four fields.
            var pairs = new List<KeyValuePair<string, string>> { new("itemcount", chunk.Length.ToString()) };
            for (var i = 0; i < chunk.Length; i++)
            {
                pairs.Add(new KeyValuePair<string, string>($"publishedfileids[{i}]", chunk[i]));
            }

            using var content = new FormUrlEncodedContent(pairs);
            using var response = await Http.PostAsync(Endpoint, content, cancellationToken).ConfigureAwait(false);
            // A non-success status throws, which ends the whole check and discards the results of
            // earlier batches.
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            results.AddRange(Parse(json, localUpdatedById));
        }

        return results;
    }

    public static List<WorkshopUpdateStatus> Parse(string json, IReadOnlyDictionary<string, DateTimeOffset?> localUpdatedById)
    {
        var results = new List<WorkshopUpdateStatus>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("response", out var resp) ||
            !resp.TryGetProperty("publishedfiledetails", out var details))
        {
            return results;
        }

        if (details.ValueKind != JsonValueKind.Array) return results;

        foreach (var item in details.EnumerateArray())
        {
            var id = item.TryGetProperty("publishedfileid", out var idEl) ? idEl.ToString() : "";
            // Only a numeric result equal to 1 counts as found.
            var found = item.TryGetProperty("result", out var resultEl) && resultEl.ValueKind == JsonValueKind.Number && resultEl.GetInt32() == 1;
            var title = item.TryGetProperty("title", out var titleEl) ? (titleEl.GetString() ?? "") : "";
            DateTimeOffset? remote = null;
            // time_updated is in Unix seconds, and a missing, non-numeric or zero value leaves the
            // remote time null.
            if (item.TryGetProperty("time_updated", out var updatedEl) && updatedEl.ValueKind == JsonValueKind.Number && updatedEl.TryGetInt64(out var epoch) && epoch > 0)
            {
                remote = DateTimeOffset.FromUnixTimeSeconds(epoch);
            }

            localUpdatedById.TryGetValue(id, out var local);
            // Example: a remote time of 2000 seconds against a local time of 1000 gives true, and
            // a missing local time also gives true. A null remote time or an item that was not
            // found gives false.
            var updateAvailable = found && remote.HasValue && (!local.HasValue || remote.Value > local.Value);
            results.Add(new WorkshopUpdateStatus(id, title, remote, local, found, updateAvailable));
        }

        return results;
    }
}

/*
 * Reads and writes a server's category and tags as plain strings in its Settings dictionary, under
 * two fixed keys. Values are normalised on both write and read: a blank category falls back to
 * "Uncategorized", and tags pass through ParseTags and are stored as one ", "-joined string.
 */
using ValnoVik.Models;

namespace ValnoVik.Services;

public static class ServerMetadataService
{
    public const string CategoryKey = "Organization.Category";
    public const string TagsKey = "Organization.Tags";
    public const string DefaultCategory = "Uncategorized";

    public static string GetCategory(ServerInstance server)
    {
        // A missing or blank stored value reads as the default, and surrounding spaces are
        // trimmed.
        return server.Settings.TryGetValue(CategoryKey, out var category) && !string.IsNullOrWhiteSpace(category)
            ? category.Trim()
            : DefaultCategory;
    }

    public static IReadOnlyList<string> GetTags(ServerInstance server)
    {
        if (!server.Settings.TryGetValue(TagsKey, out var tags))
            return [];

        return ParseTags(tags).ToList();
    }

    public static string GetTagsDisplay(ServerInstance server)
    {
        var tags = GetTags(server);
        return tags.Count == 0 ? "-" : string.Join(", ", tags);
    }

    public static void SetCategory(ServerInstance server, string? category)
    {
        var normalized = string.IsNullOrWhiteSpace(category) ? DefaultCategory : category.Trim();
        server.Settings[CategoryKey] = normalized;
    }

    public static void SetTags(ServerInstance server, string? tagsText)
    {
        // Null input stores an empty string, which GetTags later reads as no tags.
        var tags = ParseTags(tagsText ?? "").ToList();
        server.Settings[TagsKey] = string.Join(", ", tags);
    }

    public static bool HasTag(ServerInstance server, string tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
            return false;

        // Matching is case-insensitive and ignores spaces around the queried tag.
        return GetTags(server).Any(existingTag =>
            existingTag.Equals(tag.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public static IEnumerable<string> ParseTags(string tagsText)
    {
        // After splitting, blank tags are dropped, case-insensitive duplicates keep their first
        // spelling, and the result is sorted; tokens "b", "a", "B" become "a", "b".
        return tagsText
            .SplitTrimmed([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(tag => tag);
    }
}

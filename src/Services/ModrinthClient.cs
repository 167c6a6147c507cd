/*
 * Wraps the Modrinth v2 REST endpoints. Each public method builds a relative path or a JSON body,
 * sends it through the private SendAsync pair on the shared ModHttp.Api client, and maps the JSON
 * it gets back into the app's model types. ParseVersion is the one mapper for version objects; the
 * list, single-version and hash-keyed lookups all use it, and ParseByHash applies it to objects
 * keyed by hash. The class keeps no state of its own, so its calls need no set order. Any
 * non-success status becomes an HttpRequestException, except a 404 on the lookup that asks for
 * null.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Modrinth API v2 (api.modrinth.com): search, projects, versions, and identifying or updating
/// files by their sha1. No key is needed; every failure is an HttpRequestException.
/// </summary>
public sealed class ModrinthClient
{
    /// <summary>
    /// Relative paths are appended as they are, so callers must not start them with a slash and
    /// must escape any ids they insert.
    /// </summary>
    private const string Base = "https://api.modrinth.com/v2/";

    /// <summary>
    /// Used where a 404 should throw; with notFoundIsNull false the inner method never returns
    /// null, so the null-forgiving operator holds.
    /// </summary>
    private static async Task<JsonDocument> SendAsync(HttpMethod method, string relative, object? body, CancellationToken ct)
        => (await SendAsync(method, relative, body, false, ct))!;

    /// <summary>With notFoundIsNull, a 404 gives null instead of an exception.</summary>
    private static async Task<JsonDocument?> SendAsync(HttpMethod method, string relative, object? body, bool notFoundIsNull, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, Base + relative);
        // The body is serialized with default System.Text.Json options, so anonymous-object member
        // names and dictionary keys become the JSON field names exactly as written.
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await ModHttp.Api.SendAsync(request, ct);
        // This check must come before the success check, or a 404 would throw as a general failure
        // even when null was asked for.
        if (notFoundIsNull && response.StatusCode == HttpStatusCode.NotFound) return null;
        // 429 is not a success status, so it needs its own branch ahead of the generic one to get
        // the rate-limit message.
        if ((int)response.StatusCode == 429)
            throw new HttpRequestException("Modrinth is rate limiting requests; try again in a minute.");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Modrinth returned {(int)response.StatusCode} {response.ReasonPhrase}.");
        // The parsed document goes to the caller, who disposes it; the response and stream close
        // when this method returns, after parsing has read them.
        using var stream = await response.Content.ReadAsStreamAsync();
        return await JsonDocument.ParseAsync(stream, cancellationToken: ct);
    }

    public async Task<IReadOnlyList<ModSearchHit>> SearchAsync(string? query, string projectType, string loader, string gameVersion, int offset, CancellationToken ct)
    {
        // Each filter goes in its own inner array; e.g. projectType "mod", loader " fabric ",
        // gameVersion "1.20.1" give
        // [["project_type:mod"],["categories:fabric"],["versions:1.20.1"]], which is then escaped
        // into the query string.
        var facets = new List<string[]> { new[] { "project_type:" + projectType } };
        if (!string.IsNullOrWhiteSpace(loader)) facets.Add(new[] { "categories:" + loader.Trim() });
        if (!string.IsNullOrWhiteSpace(gameVersion)) facets.Add(new[] { "versions:" + gameVersion.Trim() });
        // Pages hold 30 hits and a negative offset becomes 0; a null or blank query sends an empty
        // query and sorts by downloads, while any other query sorts by relevance.
        var q = $"search?query={Uri.EscapeDataString(query ?? "")}&limit=30&offset={Math.Max(0, offset)}" +
                $"&index={(string.IsNullOrWhiteSpace(query) ? "downloads" : "relevance")}" +
                $"&facets={Uri.EscapeDataString(JsonSerializer.Serialize(facets))}";
        using var doc = await SendAsync(HttpMethod.Get, q, null, ct);
        // The web link is built from each hit's own project type and slug through WebUrl.
        return doc.RootElement.GetProperty("hits").EnumerateArray().Select(hit => new ModSearchHit
        {
            Source = ManagedModSource.Modrinth,
            ProjectId = ModHttp.Str(hit, "project_id"),
            Slug = ModHttp.Str(hit, "slug"),
            Title = ModHttp.Str(hit, "title"),
            Description = ModHttp.Str(hit, "description"),
            Author = ModHttp.Str(hit, "author"),
            Downloads = ModHttp.Long(hit, "downloads"),
            ProjectType = ModHttp.Str(hit, "project_type"),
            WebUrl = WebUrl(ModHttp.Str(hit, "project_type"), ModHttp.Str(hit, "slug"))
        }).ToList();
    }

    public async Task<ModProjectDetails> GetProjectAsync(string projectId, CancellationToken ct)
    {
        // The project id is escaped into the path; unlike GetVersionAsync, a 404 here throws.
        using var doc = await SendAsync(HttpMethod.Get, "project/" + Uri.EscapeDataString(projectId), null, ct);
        var p = doc.RootElement;
        return new ModProjectDetails
        {
            Source = ManagedModSource.Modrinth,
            ProjectId = ModHttp.Str(p, "id"),
            Title = ModHttp.Str(p, "title"),
            Description = ModHttp.Str(p, "description"),
            Body = ModHttp.Str(p, "body"),
            ProjectType = ModHttp.Str(p, "project_type"),
            Downloads = ModHttp.Long(p, "downloads"),
            WebUrl = WebUrl(ModHttp.Str(p, "project_type"), ModHttp.Str(p, "slug"))
        };
    }

    /// <summary>Project id to title for the given ids; unknown ids are left out.</summary>
    public async Task<Dictionary<string, string>> GetProjectTitlesAsync(IEnumerable<string> projectIds, CancellationToken ct)
    {
        // Blank ids are dropped and duplicates removed with case-sensitive comparison, so one
        // request covers the batch; an empty list returns at once without a request.
        var ids = projectIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
        var titles = new Dictionary<string, string>(StringComparer.Ordinal);
        if (ids.Count == 0) return titles;
        // All ids travel as one JSON array in a single query parameter, e.g. ["abc","def"]; titles
        // are keyed by the id the server returns, so ids it does not return are simply absent.
        using var doc = await SendAsync(HttpMethod.Get, "projects?ids=" + Uri.EscapeDataString(JsonSerializer.Serialize(ids)), null, ct);
        foreach (var p in doc.RootElement.EnumerateArray())
            titles[ModHttp.Str(p, "id")] = ModHttp.Str(p, "title");
        return titles;
    }

    /// <summary>Versions of a project, newest first; empty loaders or game version mean no filter.</summary>
    public async Task<IReadOnlyList<ModVersionInfo>> GetVersionsAsync(string projectId, IReadOnlyList<string> loaders, string gameVersion, CancellationToken ct)
    {
        var q = "project/" + Uri.EscapeDataString(projectId) + "/version";
        var filters = new List<string>();
        // Both filters are sent as JSON arrays; a game version of " 1.20.1 " becomes ["1.20.1"],
        // and with no filters the path has no query string at all.
        if (loaders.Count > 0) filters.Add("loaders=" + Uri.EscapeDataString(JsonSerializer.Serialize(loaders)));
        if (!string.IsNullOrWhiteSpace(gameVersion)) filters.Add("game_versions=" + Uri.EscapeDataString(JsonSerializer.Serialize(new[] { gameVersion.Trim() })));
        if (filters.Count > 0) q += "?" + string.Join("&", filters);
        using var doc = await SendAsync(HttpMethod.Get, q, null, ct);
        // The versions keep the order of the returned array.
        return doc.RootElement.EnumerateArray().Select(ParseVersion).ToList();
    }

    /// <summary>One version, or null when Modrinth does not know it.</summary>
    public async Task<ModVersionInfo?> GetVersionAsync(string versionId, CancellationToken ct)
    {
        // The overload with notFoundIsNull set turns a 404 into null instead of an exception.
        using var doc = await SendAsync(HttpMethod.Get, "version/" + Uri.EscapeDataString(versionId), null, true, ct);
        return doc is null ? null : ParseVersion(doc.RootElement);
    }

    /// <summary>The version each known sha1 belongs to; unknown hashes are left out.</summary>
    public async Task<Dictionary<string, ModVersionInfo>> IdentifyAsync(IReadOnlyList<string> sha1s, CancellationToken ct)
    {
        // An empty list returns without a request, using the same case-insensitive dictionary that
        // ParseByHash builds.
        if (sha1s.Count == 0) return new Dictionary<string, ModVersionInfo>(StringComparer.OrdinalIgnoreCase);
        // The anonymous object serializes to {"hashes":[...],"algorithm":"sha1"}.
        using var doc = await SendAsync(HttpMethod.Post, "version_files", new { hashes = sha1s, algorithm = "sha1" }, ct);
        return ParseByHash(doc.RootElement);
    }

    /// <summary>For each sha1, the newest version that fits the loaders and game version.</summary>
    public async Task<Dictionary<string, ModVersionInfo>> GetUpdatesAsync(IReadOnlyList<string> sha1s, IReadOnlyList<string> loaders, string gameVersion, CancellationToken ct)
    {
        if (sha1s.Count == 0) return new Dictionary<string, ModVersionInfo>(StringComparer.OrdinalIgnoreCase);
        // A dictionary is used so optional filters can be left out of the body entirely instead of
        // being sent as null.
        var body = new Dictionary<string, object> { ["hashes"] = sha1s, ["algorithm"] = "sha1" };
        if (loaders.Count > 0) body["loaders"] = loaders;
        if (!string.IsNullOrWhiteSpace(gameVersion)) body["game_versions"] = new[] { gameVersion.Trim() };
        using var doc = await SendAsync(HttpMethod.Post, "version_files/update", body, ct);
        return ParseByHash(doc.RootElement);
    }

    /// <summary>
    /// Each top-level property name is a hash; keys compare case-insensitively so an upper- or
    /// lower-case sha1 from the caller finds its entry.
    /// </summary>
    private static Dictionary<string, ModVersionInfo> ParseByHash(JsonElement root)
    {
        var result = new Dictionary<string, ModVersionInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in root.EnumerateObject())
            result[property.Name] = ParseVersion(property.Value);
        return result;
    }

    /// <summary>
    /// Missing fields become "" or 0 through the ModHttp helpers; Published stays unset when the
    /// date is missing or does not parse, and PrimaryFile stays unset when there are no files.
    /// </summary>
    private static ModVersionInfo ParseVersion(JsonElement v)
    {
        var version = new ModVersionInfo
        {
            Source = ManagedModSource.Modrinth,
            ProjectId = ModHttp.Str(v, "project_id"),
            VersionId = ModHttp.Str(v, "id"),
            Name = ModHttp.Str(v, "name"),
            VersionNumber = ModHttp.Str(v, "version_number"),
            VersionType = ModHttp.Str(v, "version_type"),
            Loaders = ModHttp.StrList(v, "loaders"),
            GameVersions = ModHttp.StrList(v, "game_versions"),
        };
        if (DateTimeOffset.TryParse(ModHttp.Str(v, "date_published"), out var published)) version.Published = published;
        if (v.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array && files.GetArrayLength() > 0)
        {
            // The primary file is the download; without one marked, the first file is.
            var file = files.EnumerateArray().FirstOrDefault(f => f.TryGetProperty("primary", out var p) && p.ValueKind == JsonValueKind.True);
            // FirstOrDefault on JsonElement yields a default element whose kind is Undefined, not
            // null, so the fallback tests the kind.
            if (file.ValueKind != JsonValueKind.Object) file = files[0];
            // A missing hashes object leaves a default element, and Str returns "" for it; the
            // hashes are lower-cased to match the lower-case hex that ModHttp produces for local
            // files.
            var hashes = file.TryGetProperty("hashes", out var h) ? h : default;
            version.PrimaryFile = new ModFileInfo
            {
                FileName = ModHttp.Str(file, "filename"),
                Url = ModHttp.Str(file, "url"),
                Size = ModHttp.Long(file, "size"),
                Sha1 = ModHttp.Str(hashes, "sha1").ToLowerInvariant(),
                Sha512 = ModHttp.Str(hashes, "sha512").ToLowerInvariant()
            };
        }
        if (v.TryGetProperty("dependencies", out var deps) && deps.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in deps.EnumerateArray())
            {
                // Each dependency is copied as it is; a missing version_id or project_id gives ""
                // and the type string is kept raw.
                version.Dependencies.Add(new ModDependencyInfo
                {
                    ProjectId = ModHttp.Str(d, "project_id"),
                    VersionId = ModHttp.Str(d, "version_id"),
                    Type = ModHttp.Str(d, "dependency_type")
                });
            }
        }
        return version;
    }

    private static string WebUrl(string projectType, string slug)
        => slug.Length == 0 ? "" : $"https://modrinth.com/{(projectType.Length == 0 ? "mod" : projectType)}/{slug}";
}

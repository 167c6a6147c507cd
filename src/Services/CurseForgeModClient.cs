/*
 * Queries the CurseForge v1 REST API for project search, project details and file listings, and
 * keeps the per-user API key in a local file protected through SecretProtectionService. Every
 * request goes through GetJsonAsync, which reloads and unprotects the key on each call, so a key
 * written by SaveKey is used by the very next request. Public methods build a relative query
 * string and map project types and loaders to API numbers with ClassIdFor and LoaderTypeFor. They
 * then turn the returned JSON into ModSearchHit, ModProjectDetails or ModVersionInfo objects.
 * ParseFile is shared by the single-file and file-list paths.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// CurseForge API v1 (api.curseforge.com). Requires a per-user API key
/// (x-api-key header); Minecraft is game id 432. The key is stored locally and
/// damaged/missing keys simply leave CurseForge disabled.
/// </summary>
public sealed class CurseForgeModClient
{
    public const int MinecraftGameId = 432;
    private const string Base = "https://api.curseforge.com/v1/";
    /// <summary>
    /// Path of the protected key file under the data root; a missing file means no key is
    /// configured.
    /// </summary>
    private readonly string _keyPath;

    public CurseForgeModClient(AppPaths paths)
    {
        _keyPath = Path.Combine(paths.DataRoot, "mod-manager", "curseforge-key.dat");
    }

    /// <summary>
    /// Reads and unprotects the file on every access, so this reflects the latest SaveKey without
    /// any cached state.
    /// </summary>
    public bool IsConfigured => LoadKey().Length > 0;

    public void SaveKey(string key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_keyPath)!);
        // A blank or whitespace key deletes the stored file, which turns CurseForge off; the
        // directory is still created first.
        if (string.IsNullOrWhiteSpace(key))
        {
            if (File.Exists(_keyPath)) File.Delete(_keyPath);
            return;
        }

        // The key is trimmed before protection, so surrounding spaces or line breaks never reach
        // the x-api-key header.
        File.WriteAllText(_keyPath, SecretProtectionService.ProtectForStorage(key.Trim()));
    }

    private string LoadKey()
    {
        try
        {
            // A key is returned only when the file exists and unprotects successfully; a failed
            // unprotect yields an empty string rather than an exception.
            return File.Exists(_keyPath) && SecretProtectionService.TryUnprotectFromStorage(File.ReadAllText(_keyPath), out var key) ? key : string.Empty;
        }
        catch (IOException)
        {
            // Only IOException is treated as no key here; other exception types from reading the
            // file propagate to the caller.
            return string.Empty;
        }
    }
    // classId: 6=Mods, 5=Bukkit (plugins), 4471=Modpacks, 6945=Data Packs.
    // modLoaderType: 0=Any, 1=Forge, 4=Fabric, 5=Quilt, 6=NeoForge.
    public static int ClassIdFor(string projectType) => projectType switch
    {
        "plugin" => 5,
        "modpack" => 4471,
        "datapack" => 6945,
        _ => 6
    };

    /// <summary>
    /// Unknown or empty loader names map to 0, which SearchAsync and GetFilesAsync treat as no
    /// loader filter.
    /// </summary>
    public static int LoaderTypeFor(string loader) => loader switch
    {
        "forge" => 1,
        "fabric" => 4,
        "quilt" => 5,
        "neoforge" => 6,
        _ => 0
    };

    /// <summary>
    /// Shared request path: loads the key, sends a GET relative to the v1 base, maps failures to
    /// exceptions and parses the body; the caller owns and must dispose the returned JsonDocument,
    /// as every caller here does with using.
    /// </summary>
    private async Task<JsonDocument> GetJsonAsync(string relative, CancellationToken ct)
    {
        var key = LoadKey();
        // A missing key fails before any network call, with InvalidOperationException rather than
        // HttpRequestException.
        if (key.Length == 0) throw new InvalidOperationException("CurseForge is disabled: add a CurseForge API key first (Mods window > CurseForge key).");
        using var request = new HttpRequestMessage(HttpMethod.Get, Base + relative);
        request.Headers.TryAddWithoutValidation("x-api-key", key);
        using var response = await ModHttp.Api.SendAsync(request, ct);
        // Auth rejections get their own message so the user is pointed at the key instead of a
        // bare status code.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new HttpRequestException("CurseForge rejected the API key (403). Check the key in the Mods window.");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"CurseForge returned {(int)response.StatusCode} {response.ReasonPhrase}.");
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        return await JsonDocument.ParseAsync(stream, cancellationToken: ct);
    }

    public async Task<IReadOnlyList<ModSearchHit>> SearchAsync(string? query, string projectType, string loader, string gameVersion, int offset, CancellationToken ct)
    {
        // A negative offset is clamped, so offset -5 sends index=0; a blank query picks sortField
        // 6 and a non-blank one 2, and searchFilter is always sent, escaped and possibly empty.
        var q = $"mods/search?gameId={MinecraftGameId}&classId={ClassIdFor(projectType)}&pageSize=30&index={Math.Max(0, offset)}" +
                $"&sortOrder=desc&sortField={(string.IsNullOrWhiteSpace(query) ? "6" : "2")}" +
                $"&searchFilter={Uri.EscapeDataString(query ?? "")}";
        var loaderType = LoaderTypeFor(loader);
        // Loader filtering is added only for mod and modpack searches: loader "fabric" with type
        // "mod" adds modLoaderType=4, while with type "plugin" it adds nothing.
        if (loaderType > 0 && projectType is "mod" or "modpack") q += $"&modLoaderType={loaderType}";
        if (!string.IsNullOrWhiteSpace(gameVersion)) q += $"&gameVersion={Uri.EscapeDataString(gameVersion.Trim())}";

        using var doc = await GetJsonAsync(q, ct);
        var hits = new List<ModSearchHit>();
        // A response without a data array throws from GetProperty or EnumerateArray instead of
        // returning an empty list.
        foreach (var item in doc.RootElement.GetProperty("data").EnumerateArray())
        {
            // Only the first listed author is used, and a missing links object leaves WebUrl
            // empty; ProjectType echoes the requested type rather than anything read from the
            // response.
            hits.Add(new ModSearchHit
            {
                Source = ManagedModSource.CurseForge,
                ProjectId = ModHttp.Long(item, "id").ToString(),
                Slug = ModHttp.Str(item, "slug"),
                Title = ModHttp.Str(item, "name"),
                Description = ModHttp.Str(item, "summary"),
                Author = item.TryGetProperty("authors", out var authors) && authors.ValueKind == JsonValueKind.Array && authors.GetArrayLength() > 0
                    ? ModHttp.Str(authors[0], "name") : "",
                Downloads = ModHttp.Long(item, "downloadCount"),
                ProjectType = projectType,
                WebUrl = item.TryGetProperty("links", out var links) ? ModHttp.Str(links, "websiteUrl") : ""
            });
        }
        return hits;
    }

    public async Task<ModProjectDetails> GetProjectAsync(string modId, string projectType, CancellationToken ct)
    {
        // Failures of the main project request propagate; only the following description request
        // is allowed to fail.
        using var doc = await GetJsonAsync($"mods/{Uri.EscapeDataString(modId)}", ct);
        var data = doc.RootElement.GetProperty("data");
        string body = "";
        try
        {
            // Only HttpRequestException is logged and ignored, so a missing key, malformed JSON or
            // cancellation still propagates from here.
            using var desc = await GetJsonAsync($"mods/{Uri.EscapeDataString(modId)}/description", ct);
            // The description arrives as HTML and is reduced to plain text; a null string becomes
            // empty.
            body = StripHtml(desc.RootElement.GetProperty("data").GetString() ?? "");
        }
        catch (HttpRequestException ex) { QuietLog.Ignored(ex, nameof(GetProjectAsync)); } // the description is optional
        return new ModProjectDetails
        {
            Source = ManagedModSource.CurseForge,
            ProjectId = modId,
            Title = ModHttp.Str(data, "name"),
            Description = ModHttp.Str(data, "summary"),
            Body = body,
            ProjectType = projectType,
            Downloads = ModHttp.Long(data, "downloadCount"),
            WebUrl = data.TryGetProperty("links", out var links) ? ModHttp.Str(links, "websiteUrl") : ""
        };
    }

    public async Task<IReadOnlyList<ModVersionInfo>> GetFilesAsync(string modId, string loader, string gameVersion, CancellationToken ct)
    {
        // Only the first page of up to 50 files is requested; no further pages are fetched.
        var q = $"mods/{Uri.EscapeDataString(modId)}/files?pageSize=50";
        var loaderType = LoaderTypeFor(loader);
        // Unlike SearchAsync, the loader filter is added for any known loader regardless of
        // project type.
        if (loaderType > 0) q += $"&modLoaderType={loaderType}";
        if (!string.IsNullOrWhiteSpace(gameVersion)) q += $"&gameVersion={Uri.EscapeDataString(gameVersion.Trim())}";

        using var doc = await GetJsonAsync(q, ct);
        return doc.RootElement.GetProperty("data").EnumerateArray()
            .Select(f => ParseFile(f, modId)).ToList();
    }

    public async Task<ModVersionInfo> GetFileAsync(string modId, string fileId, CancellationToken ct)
    {
        using var doc = await GetJsonAsync($"mods/{Uri.EscapeDataString(modId)}/files/{Uri.EscapeDataString(fileId)}", ct);
        return ParseFile(doc.RootElement.GetProperty("data"), modId);
    }

    private static ModVersionInfo ParseFile(JsonElement f, string modId)
    {
        // The API's gameVersions list mixes game version strings with loader names; both Loaders
        // and GameVersions below are filtered from it.
        var gameVersions = ModHttp.StrList(f, "gameVersions");
        var loaderNames = new[] { "Forge", "Fabric", "Quilt", "NeoForge" };
        string sha1 = "";
        // If several algo-1 hashes are listed, the last one wins; without one, Sha1 stays an empty
        // string.
        if (f.TryGetProperty("hashes", out var hashes) && hashes.ValueKind == JsonValueKind.Array)
        {
            foreach (var h in hashes.EnumerateArray()) // 1=Sha1, 2=Md5
                if (ModHttp.Long(h, "algo") == 1) sha1 = ModHttp.Str(h, "value").ToLowerInvariant();
        }
        // Example: gameVersions ["1.20.1", "Forge", "Client"] gives Loaders ["forge"] and
        // GameVersions ["1.20.1"], and "Client" lands in neither; releaseType 2 becomes "beta", 3
        // "alpha", and any other value "release".
        var version = new ModVersionInfo
        {
            Source = ManagedModSource.CurseForge,
            ProjectId = modId,
            VersionId = ModHttp.Long(f, "id").ToString(),
            Name = ModHttp.Str(f, "displayName"),
            VersionNumber = ModHttp.Str(f, "displayName"),
            VersionType = ModHttp.Long(f, "releaseType") switch { 2 => "beta", 3 => "alpha", _ => "release" },
            // modLoader entries like "Forge"/"Fabric"/"NeoForge" double as loader tags.
            Loaders = gameVersions.Where(v => loaderNames.Contains(v, StringComparer.OrdinalIgnoreCase)).Select(v => v.ToLowerInvariant()).ToList(),
            GameVersions = gameVersions.Where(v => v.Length > 0 && char.IsDigit(v[0])).ToList(),
            PrimaryFile = new ModFileInfo
            {
                FileName = ModHttp.Str(f, "fileName"),
                Url = ModHttp.Str(f, "downloadUrl"),
                Size = ModHttp.Long(f, "fileLength"),
                Sha1 = sha1
            }
        };
        // A missing or unparseable fileDate leaves Published at its default.
        if (DateTimeOffset.TryParse(ModHttp.Str(f, "fileDate"), out var published)) version.Published = published;
        if (f.TryGetProperty("dependencies", out var deps) && deps.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in deps.EnumerateArray())
            {
                // Any relationType other than 2, 3 and 5, including 4 and absent values read as 0,
                // is recorded as "embedded".
                var relation = ModHttp.Long(d, "relationType") switch
                {
                    1 => "embedded", 2 => "optional", 3 => "required", 5 => "incompatible", _ => "embedded"
                };
                version.Dependencies.Add(new ModDependencyInfo { ProjectId = ModHttp.Long(d, "modId").ToString(), Type = relation });
            }
        }
        return version;
    }

    private static string StripHtml(string html)
    {
        // Block-closing tags become newlines before other tags are removed, so paragraphs stay
        // separated. Entities are decoded only after stripping, so text like "&lt;b&gt;" survives
        // as literal "<b>".
        var text = System.Text.RegularExpressions.Regex.Replace(html, "<(br|/p|/li|/h[1-6])[^>]*>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Every remaining tag, such as opening <p> or <a href=...>, is dropped without adding a
        // newline.
        text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "");
        // Example: "<p>A</p><p>B</p>" becomes "A\nB\n" after the first pass, and Trim removes the
        // final newline to leave "A\nB".
        return WebUtility.HtmlDecode(text).Trim();
    }
}

/*
 * Reads every .json entry of a profile pack zip and keeps those that deserialize into a
 * GameProfile with a non-blank gameId. It then writes them into the profiles folder under each
 * entry's file name. The whole archive is read and closed before anything on disk changes, so an
 * unreadable zip leaves the folder as it was. When backups are requested, each existing file about
 * to be replaced is first copied into one timestamped folder, and then every profile is written
 * through a .tmp file. The result carries the count and a readable summary of imported ids,
 * skipped entries and the backup location.
 */
using System.IO.Compression;
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// ImportedCount equals the number of profiles written, so skipped entries are not counted.
/// </summary>
public sealed class GameProfilePackImportResult
{
    public int ImportedCount { get; set; }
    public string Summary { get; set; } = string.Empty;
}

/// <summary>
/// Copies the game profiles (*.json with a gameId) of a profile pack zip into a profiles folder.
/// Profile files that would be replaced are first copied to a dated folder beside it.
/// </summary>
public sealed class GameProfilePackImportService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Runs on the thread pool. Errors from opening the zip or writing files are not caught here
    /// and surface through the returned task.
    /// </summary>
    public Task<GameProfilePackImportResult> ImportAsync(string packagePath, string profilesDirectory, bool backupExisting)
    {
        return Task.Run(() =>
        {
            var profiles = new List<(string FileName, string GameId, string Json)>();
            var skipped = new List<string>();
            using (var archive = ZipFile.OpenRead(packagePath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Only the entry's file name is tested. Folder entries have an empty Name, so
                    // they drop out here as well.
                    if (!entry.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                    using var reader = new StreamReader(entry.Open());
                    var json = reader.ReadToEnd();
                    try
                    {
                        // Web defaults read camelCase names case-insensitively. A JSON null
                        // deserializes to a null profile and is skipped below, while malformed
                        // JSON lands in the catch.
                        var profile = JsonSerializer.Deserialize<GameProfile>(json, JsonOptions);
                        if (profile is null || string.IsNullOrWhiteSpace(profile.GameId))
                        {
                            skipped.Add(entry.Name + " (no gameId)");
                            continue;
                        }
                        // Only the file name is used, so an entry path cannot leave the folder.
                        profiles.Add((entry.Name, profile.GameId, json));
                    }
                    catch (JsonException)
                    {
                        skipped.Add(entry.Name + " (not a game profile)");
                    }
                }
            }

            Directory.CreateDirectory(profilesDirectory);
            string? backupFolder = null;
            if (backupExisting)
            {
                // Every replacement is backed up before any profile is written, so a failure
                // part-way through writing still leaves a copy of each file it overwrote.
                foreach (var (fileName, _, _) in profiles)
                {
                    var existing = Path.Combine(profilesDirectory, fileName);
                    if (!File.Exists(existing)) continue;
                    // Built once, on the first file that exists: the parent of the profiles
                    // folder, then ProfileBackups, then a second-resolution timestamp. TrimEnd
                    // drops a trailing separator so that GetDirectoryName returns the parent and
                    // not the folder itself.
                    backupFolder ??= Path.Combine(Path.GetDirectoryName(Path.GetFullPath(profilesDirectory).TrimEnd(Path.DirectorySeparatorChar))!,
                        "ProfileBackups", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                    Directory.CreateDirectory(backupFolder);
                    File.Copy(existing, Path.Combine(backupFolder, fileName), overwrite: true);
                }
            }

            foreach (var (fileName, _, json) in profiles)
            {
                var target = Path.Combine(profilesDirectory, fileName);
                // The text from the zip is written unchanged, not a re-serialized profile. Writing
                // .tmp first leaves the old file in place if the write fails.
                File.WriteAllText(target + ".tmp", json);
                if (File.Exists(target)) File.Delete(target);
                File.Move(target + ".tmp", target);
            }

            // The summary lists gameIds, not file names.
            var summary = $"Imported {profiles.Count} profile(s): {string.Join(", ", profiles.Select(p => p.GameId))}.";
            if (skipped.Count > 0) summary += Environment.NewLine + "Skipped: " + string.Join(", ", skipped) + ".";
            if (backupFolder is not null) summary += Environment.NewLine + "Replaced profiles were backed up to " + backupFolder;
            return new GameProfilePackImportResult { ImportedCount = profiles.Count, Summary = summary };
        });
    }
}

/*
 * Reads and writes server configuration files described by a ConfigTemplate, moving values between
 * files on disk and a case-insensitive map from field keys to strings. LoadValues first fills
 * every field with its token-expanded default, then lets a format-specific reader overwrite what
 * it finds in the existing file. SaveValues expands tokens in the supplied values and passes them
 * to a format-specific writer, which edits existing lines or the parsed tree in place and appends
 * keys it cannot find. PreviewValues runs the same save against a temporary copy, so the caller
 * gets the resulting text and a line-by-line diff while the real file stays untouched. Format
 * names are normalized first, so "Palworld_INI" and "palworld-ini" take the same branch.
 */
using ValnoVik.Models;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace ValnoVik.Services;

/// <summary>
/// Holds no instance state; the only shared member is the static encoding used by the text writers.
/// </summary>
public sealed class ConfigTemplateService
{
    /// <summary>
    /// Defaults are written before the file is read, so a missing file, an unknown format or a key
    /// absent from the file still yields a value for every field. Only defaults are token-expanded
    /// here; values read from the file are returned as they appear on disk.
    /// </summary>
    public Dictionary<string, string> LoadValues(ServerInstance server, ConfigTemplate template)
    {
        var configPath = ResolvePath(server, template.FilePath);
        // Case-insensitive so later lookups by field.Key match whatever casing the caller uses; if
        // two fields share a key ignoring case, the later field's default wins.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var field in template.Fields)
        {
            values[field.Key] = ExpandServerTokens(server, field.DefaultValue);
        }

        if (!File.Exists(configPath))
        {
            return values;
        }

        // Example: " Key-Value_CFG " becomes "keyvaluecfg". A null format becomes an empty string,
        // which matches no case, so only defaults come back.
        var format = NormalizeFormat(template.Format);

        switch (format)
        {
            case "ini":
            case "palworldini":
                LoadIniValues(configPath, template, values);
                break;

            case "json":
                LoadJsonValues(configPath, template, values);
                break;

            case "properties":
                LoadPropertiesValues(configPath, template, values);
                break;

            // "sourcecfg" is read with the generic key/value reader here, while SaveValues writes
            // it with SaveSourceCfgValues.
            case "keyvaluecfg":
            case "commandcfg":
            case "sourcecfg":
            case "dayzcfg":
            case "armacfg":
            case "linelist":
                LoadKeyValueLines(configPath, template, values);
                break;

            case "xmlproperty":
                LoadXmlPropertyValues(configPath, template, values);
                break;

            case "yaml":
                LoadYamlLikeValues(configPath, template, values);
                break;
        }

        return values;
    }

    /// <summary>
    /// FileExists reports the real path, while ExistingText is empty both for a missing file and
    /// for an empty one.
    /// </summary>
    public ConfigPreviewResult PreviewValues(ServerInstance server, ConfigTemplate template, IReadOnlyDictionary<string, string> values)
    {
        var configPath = ResolvePath(server, template.FilePath);
        var existingText = File.Exists(configPath) ? File.ReadAllText(configPath) : string.Empty;
        var newText = GenerateText(server, template, values, existingText);

        return new ConfigPreviewResult
        {
            ConfigPath = configPath,
            ExistingText = existingText,
            NewText = newText,
            FileExists = File.Exists(configPath),
            ChangedLines = BuildChangedLines(existingText, newText)
        };
    }

    /// <summary>
    /// Builds a throwaway server whose InstallPath is the temp preview folder and a template whose
    /// FilePath is only the unique temp file name, so ResolvePath inside SaveValues lands in the
    /// temp folder. Example: FilePath "{installPath}/Config/Game.ini" becomes
    /// "&lt;guid&gt;_Game.ini" under %TEMP%\ValnoVik\ConfigPreview.
    /// </summary>
    private string GenerateText(ServerInstance server, ConfigTemplate template, IReadOnlyDictionary<string, string> values, string existingText)
    {
        var format = NormalizeFormat(template.Format);
        var previewRoot = Path.Combine(Path.GetTempPath(), "ValnoVik", "ConfigPreview");
        Directory.CreateDirectory(previewRoot);
        // The GUID prefix keeps concurrent previews apart, and keeping the original file name
        // keeps its extension.
        var previewPath = Path.Combine(previewRoot, $"{Guid.NewGuid():N}_{Path.GetFileName(template.FilePath)}");

        // With no existing text nothing is written, so the writers start from an empty line list
        // or a new XML document, exactly as a save to a missing file would. This also keeps
        // XDocument.Load from being handed an empty file.
        if (!string.IsNullOrEmpty(existingText))
        {
            File.WriteAllText(previewPath, existingText, Utf8NoBom);
        }

        var previewServer = new ServerInstance
        {
            Id = server.Id,
            Name = server.Name,
            GameId = server.GameId,
            InstallPath = previewRoot,
            Status = server.Status,
            Ports = server.Ports,
            Settings = new Dictionary<string, string>(server.Settings, StringComparer.OrdinalIgnoreCase)
        };

        var previewTemplate = new ConfigTemplate
        {
            Id = template.Id,
            DisplayName = template.DisplayName,
            Description = template.Description,
            FilePath = Path.GetFileName(previewPath),
            Format = template.Format,
            Fields = template.Fields
        };

        // Exceptions from SaveValues, such as an unsupported format or unreadable XML, propagate
        // to the caller of PreviewValues.
        SaveValues(previewServer, previewTemplate, values);

        var newText = File.Exists(previewPath) ? File.ReadAllText(previewPath) : string.Empty;

        try
        {
            File.Delete(previewPath);
        }
        catch
        {
            // Preview only. Temp cleanup can happen later.
        }

        return newText;
    }

    private static List<string> BuildChangedLines(string oldText, string newText)
    {
        var oldLines = SplitLines(oldText);
        var newLines = SplitLines(newText);
        var max = Math.Max(oldLines.Length, newLines.Length);
        var changes = new List<string>();

        for (var i = 0; i < max; i++)
        {
            var oldLine = i < oldLines.Length ? oldLines[i] : string.Empty;
            var newLine = i < newLines.Length ? newLines[i] : string.Empty;

            if (!string.Equals(oldLine, newLine, StringComparison.Ordinal))
            {
                changes.Add($"Line {i + 1}");
                changes.Add($"- {oldLine}");
                changes.Add($"+ {newLine}");
                changes.Add(string.Empty);
            }
        }

        if (changes.Count == 0)
        {
            changes.Add("No changes detected.");
        }

        return changes;
    }

    /// <summary>
    /// "\r\n" is replaced before lone '\r'; reversing the order would turn each Windows line break
    /// into two breaks. Text ending in a newline yields a final empty entry.
    /// </summary>
    private static string[] SplitLines(string text)
    {
        return (text ?? string.Empty)
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n');
    }

    /// <summary>
    /// Writers iterate template.Fields, so supplied keys that belong to no field are expanded here
    /// but never written.
    /// </summary>
    public void SaveValues(ServerInstance server, ConfigTemplate template, IReadOnlyDictionary<string, string> values)
    {
        var configPath = ResolvePath(server, template.FilePath);
        // GetDirectoryName returns null only for a root path, in which case the install folder is
        // created instead.
        Directory.CreateDirectory(Path.GetDirectoryName(configPath) ?? server.InstallPath);

        var expandedValues = values.ToDictionary(
            pair => pair.Key,
            pair => ExpandServerTokens(server, pair.Value),
            StringComparer.OrdinalIgnoreCase);

        var format = NormalizeFormat(template.Format);

        switch (format)
        {
            case "ini":
            case "palworldini":
                SaveIniValues(configPath, template, expandedValues);
                break;

            case "json":
                SaveJsonValues(configPath, template, expandedValues);
                break;

            case "sourcecfg":
                SaveSourceCfgValues(configPath, template, expandedValues);
                break;

            case "properties":
                SavePropertiesValues(configPath, template, expandedValues);
                break;

            case "keyvaluecfg":
            case "commandcfg":
            case "dayzcfg":
            case "armacfg":
            case "linelist":
                SaveKeyValueLines(configPath, template, expandedValues);
                break;

            case "xmlproperty":
                SaveXmlPropertyValues(configPath, template, expandedValues);
                break;

            case "yaml":
                SaveYamlLikeValues(configPath, template, expandedValues);
                break;

            // Unlike LoadValues, which quietly returns defaults for an unknown format, saving
            // throws.
            default:
                throw new NotSupportedException($"Config format not supported: {template.Format}");
        }
    }

    /// <summary>
    /// Environment variables are expanded before {installPath} is substituted, so a '%' inside the
    /// install path itself is never expanded. Example: "{installPath}/Saved/Game.ini" with
    /// InstallPath "D:\Servers\A" gives "D:\Servers\A\Saved\Game.ini"; a relative "cfg/server.cfg"
    /// is combined with InstallPath. GetFullPath collapses ".." segments, and an empty path
    /// resolves to the install folder.
    /// </summary>
    public string ResolvePath(ServerInstance server, string relativePath)
    {
        var resolved = ExpandEnvironmentPath(relativePath)
            .Replace("{installPath}", server.InstallPath)
            .Replace("/", "\\");

        if (Path.IsPathRooted(resolved))
        {
            return Path.GetFullPath(resolved);
        }

        return Path.GetFullPath(Path.Combine(server.InstallPath, resolved));
    }

    /// <summary>
    /// Later writes into the token table replace earlier ones ignoring case: port keys override the
    /// built-in names, and server settings override both. "serverIp" is an alias carrying the same
    /// value as "bindIp". A null value becomes an empty string before TemplateEngine.Apply sees it.
    /// </summary>
    private static string ExpandServerTokens(ServerInstance server, string value)
    {
        var current = value ?? string.Empty;
        var tokens = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["installPath"] = server.InstallPath ?? string.Empty,
            ["serverName"] = server.Name ?? string.Empty,
            ["gameId"] = server.GameId ?? string.Empty,
            ["bindIp"] = ServerNetworkAddressService.GetBindIp(server),
            ["publicIp"] = ServerNetworkAddressService.GetPublicIp(server),
            ["serverIp"] = ServerNetworkAddressService.GetBindIp(server)
        };

        foreach (var port in server.Ports)
        {
            tokens[port.Key] = port.Value.ToString();
        }

        foreach (var setting in server.Settings)
        {
            tokens[setting.Key] = setting.Value ?? string.Empty;
        }

        return TemplateEngine.Apply(current, tokens);
    }

    private static string NormalizeFormat(string value)
    {
        return (value ?? string.Empty)
            .Trim()
            .Replace("-", string.Empty)
            .Replace("_", string.Empty)
            .ToLowerInvariant();
    }

    private static string ExpandEnvironmentPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        return Environment.ExpandEnvironmentVariables(path);
    }

    /// <summary>
    /// Absent keys fall back to the field's DefaultValue, and a null at either step becomes "", so
    /// callers always get a non-null string.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> values, ConfigTemplateField field)
    {
        return values.TryGetValue(field.Key, out var value)
            ? value ?? string.Empty
            : field.DefaultValue ?? string.Empty;
    }

    /// <summary>
    /// Boolean fields become capitalized "True"/"False", which the INI and XML writers keep and the
    /// YAML writer lowercases; all other types pass through unchanged.
    /// </summary>
    private static string FormatValue(ConfigTemplateField field, string value)
    {
        if ((field.Type ?? string.Empty).Trim().Equals("Boolean", StringComparison.OrdinalIgnoreCase))
        {
            return IsTruthy(value) ? "True" : "False";
        }

        return value ?? string.Empty;
    }

    /// <summary>
    /// Only these four spellings, ignoring case, count as true; "on", "y" or an empty string give
    /// false. Requires a non-null value, which GetValue guarantees.
    /// </summary>
    private static bool IsTruthy(string value)
    {
        return value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("enabled", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses with the current culture, so whether "1.5" or "1,5" counts as numeric depends on the
    /// machine. A "Number" field holding "1.5" still counts as numeric here.
    /// </summary>
    private static bool LooksNumeric(ConfigTemplateField field, string value)
    {
        var type = (field.Type ?? string.Empty).Trim();
        return (type.Equals("Number", StringComparison.OrdinalIgnoreCase) ||
                type.Equals("Decimal", StringComparison.OrdinalIgnoreCase)) &&
               double.TryParse(value, out _);
    }

    private static bool LooksBoolean(ConfigTemplateField field)
    {
        return (field.Type ?? string.Empty).Trim().Equals("Boolean", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A line is matched only when both its key and its enclosing section agree with a field.
    /// Top-level keys therefore match only fields whose Section is an empty string, since a null
    /// Section never equals "". Surrounding double quotes are stripped, and a repeated key keeps
    /// its last value.
    /// </summary>
    private static void LoadIniValues(string configPath, ConfigTemplate template, Dictionary<string, string> values)
    {
        var currentSection = string.Empty;

        foreach (var rawLine in File.ReadAllLines(configPath))
        {
            var line = rawLine.Trim();

            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(';') || line.StartsWith('#'))
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                currentSection = line.Trim('[', ']').Trim();
                continue;
            }

            var separator = line.IndexOf('=');

            if (separator <= 0)
            {
                continue;
            }

            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim().Trim('"');

            var field = template.Fields.FirstOrDefault(candidate =>
                string.Equals(candidate.Key, key, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(candidate.Section, currentSection, StringComparison.OrdinalIgnoreCase));

            if (field is not null)
            {
                values[field.Key] = value;
            }
        }
    }

    /// <summary>
    /// All fields edit the same in-memory list in template order, so keys appended to one section
    /// or to the end appear in field order.
    /// </summary>
    private static void SaveIniValues(string configPath, ConfigTemplate template, IReadOnlyDictionary<string, string> values)
    {
        var lines = File.Exists(configPath)
            ? File.ReadAllLines(configPath).ToList()
            : new List<string>();

        foreach (var field in template.Fields)
        {
            var value = FormatValue(field, GetValue(values, field));
            SetIniValue(lines, field.Section, field.Key, value);
        }

        File.WriteAllText(configPath, JoinLines(lines), Utf8NoBom);
    }

    /// <summary>
    /// The section runs from its header up to the next header or the end of the list. An unknown
    /// section is appended, after one blank separator line unless the file already ends in a blank
    /// line. A known key is replaced in place; otherwise the line is inserted where the section
    /// ends, just before the next header. With no section, the first matching key anywhere in the
    /// file is replaced, even one inside a section.
    /// </summary>
    private static void SetIniValue(List<string> lines, string section, string key, string value)
    {
        section = (section ?? string.Empty).Trim();
        key = (key ?? string.Empty).Trim();

        var sectionHeaderIndex = -1;
        var sectionEndIndex = lines.Count;

        if (!string.IsNullOrWhiteSpace(section))
        {
            for (var i = 0; i < lines.Count; i++)
            {
                var trimmed = lines[i].Trim();

                if (trimmed.StartsWith('[') &&
                    trimmed.EndsWith(']') &&
                    string.Equals(trimmed.Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase))
                {
                    sectionHeaderIndex = i;
                    sectionEndIndex = lines.Count;

                    for (var j = i + 1; j < lines.Count; j++)
                    {
                        var nextTrimmed = lines[j].Trim();

                        if (nextTrimmed.StartsWith('[') && nextTrimmed.EndsWith(']'))
                        {
                            sectionEndIndex = j;
                            break;
                        }
                    }

                    break;
                }
            }

            // Example: lines ["[A]", "x=1"] with section "B", key "y" and value "2" become ["[A]",
            // "x=1", "", "[B]", "y=2"].
            if (sectionHeaderIndex < 0)
            {
                if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[^1]))
                {
                    lines.Add(string.Empty);
                }

                lines.Add($"[{section}]");
                lines.Add($"{key}={value}");
                return;
            }

            for (var i = sectionHeaderIndex + 1; i < sectionEndIndex; i++)
            {
                if (TryReplaceKeyValueLine(lines, i, key, value, "="))
                {
                    return;
                }
            }

            lines.Insert(sectionEndIndex, $"{key}={value}");
            return;
        }

        for (var i = 0; i < lines.Count; i++)
        {
            if (TryReplaceKeyValueLine(lines, i, key, value, "="))
            {
                return;
            }
        }

        lines.Add($"{key}={value}");
    }

    /// <summary>
    /// Uses default parse options, so a file with comments or trailing commas falls back to the
    /// defaults entirely. JsonNode.ToString gives a string value without its quotes, while objects
    /// and arrays come back as JSON text.
    /// </summary>
    private static void LoadJsonValues(string configPath, ConfigTemplate template, Dictionary<string, string> values)
    {
        try
        {
            var json = File.ReadAllText(configPath);
            JsonNode? root = JsonNode.Parse(json);

            if (root is null)
            {
                return;
            }

            foreach (var field in template.Fields)
            {
                var node = GetJsonNode(root, field.Key);

                if (node is not null)
                {
                    values[field.Key] = node.ToString();
                }
            }
        }
        catch
        {
            // Keep defaults if parsing fails.
        }
    }

    /// <summary>
    /// Comments are skipped on read and never written back. Unparsable files and non-object roots
    /// such as arrays are replaced by an empty object, so their content is not preserved.
    /// </summary>
    private static void SaveJsonValues(string configPath, ConfigTemplate template, IReadOnlyDictionary<string, string> values)
    {
        JsonNode root;

        if (File.Exists(configPath))
        {
            try
            {
                root = JsonNode.Parse(
                    File.ReadAllText(configPath),
                    null,
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) ?? new JsonObject();
            }
            catch
            {
                root = new JsonObject();
            }
        }
        else
        {
            root = new JsonObject();
        }

        if (root is not JsonObject)
        {
            root = new JsonObject();
        }

        foreach (var field in template.Fields)
        {
            var value = GetValue(values, field);
            SetJsonNode(root, field.Key, CreateJsonValue(field, value));
        }

        var options = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        File.WriteAllText(configPath, root.ToJsonString(options), Utf8NoBom);
    }

    /// <summary>
    /// A dotted key such as "server.port" walks nested objects. A property explicitly set to JSON
    /// null returns null, the same as a missing one.
    /// </summary>
    private static JsonNode? GetJsonNode(JsonNode root, string path)
    {
        var parts = path.SplitTrimmed('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        JsonNode? current = root;

        foreach (var part in parts)
        {
            if (current is JsonObject obj && obj.TryGetPropertyValue(part, out var next))
            {
                current = next;
            }
            else
            {
                return null;
            }
        }

        return current;
    }

    /// <summary>
    /// Intermediate values that are missing or not objects are replaced with new objects. Example:
    /// path "a.b.c" on {"a":5} produces {"a":{"b":{"c":value}}}.
    /// </summary>
    private static void SetJsonNode(JsonNode root, string path, JsonNode? value)
    {
        var parts = path.SplitTrimmed('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (parts.Length == 0 || root is not JsonObject current)
        {
            return;
        }

        var working = current;

        for (var i = 0; i < parts.Length - 1; i++)
        {
            var part = parts[i];

            if (working[part] is not JsonObject next)
            {
                next = new JsonObject();
                working[part] = next;
            }

            working = next;
        }

        working[parts[^1]] = value;
    }

    /// <summary>
    /// "Number" requires an integer, parsed with the current culture, so "1.5" in a Number field is
    /// stored as the JSON string "1.5". "Decimal" parses with the invariant culture. These type
    /// checks, unlike LooksBoolean, do not trim the type name.
    /// </summary>
    private static JsonNode? CreateJsonValue(ConfigTemplateField field, string value)
    {
        if (LooksBoolean(field))
        {
            return JsonValue.Create(IsTruthy(value));
        }

        if ((field.Type ?? string.Empty).Equals("Number", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(value, out var integerValue))
        {
            return JsonValue.Create(integerValue);
        }

        if ((field.Type ?? string.Empty).Equals("Decimal", StringComparison.OrdinalIgnoreCase) &&
            double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var doubleValue))
        {
            return JsonValue.Create(doubleValue);
        }

        return JsonValue.Create(value ?? string.Empty);
    }

    /// <summary>
    /// Writes "key value" lines. Numbers are written bare and booleans as 1/0 through
    /// ConvertCfgValue; everything else is double-quoted with inner quotes escaped.
    /// </summary>
    private static void SaveSourceCfgValues(string configPath, ConfigTemplate template, IReadOnlyDictionary<string, string> values)
    {
        var lines = File.Exists(configPath)
            ? File.ReadAllLines(configPath).ToList()
            : new List<string>();

        foreach (var field in template.Fields)
        {
            var rawValue = GetValue(values, field);
            var formattedValue = LooksNumeric(field, rawValue) || LooksBoolean(field)
                ? ConvertCfgValue(field, rawValue)
                : $"\"{EscapeQuotes(rawValue)}\"";

            SetSpaceCommandLine(lines, field.Key, formattedValue);
        }

        File.WriteAllText(configPath, JoinLines(lines), Utf8NoBom);
    }


    /// <summary>
    /// ToDictionary throws when two fields share a key ignoring case, so such templates cannot be
    /// loaded in this format. The separator is whichever of '=' or ':' comes first, so "a:b=c"
    /// gives key "a" and value "b=c". Quotes, escapes and continuation lines are kept as written.
    /// </summary>
    private static void LoadPropertiesValues(string configPath, ConfigTemplate template, Dictionary<string, string> values)
    {
        var fieldsByKey = template.Fields
            .Where(field => !string.IsNullOrWhiteSpace(field.Key))
            .ToDictionary(field => field.Key, field => field, StringComparer.OrdinalIgnoreCase);

        foreach (var rawLine in File.ReadAllLines(configPath))
        {
            var line = rawLine.Trim();

            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#") || line.StartsWith("!"))
            {
                continue;
            }

            var separatorIndex = -1;
            var equalsIndex = line.IndexOf('=');
            var colonIndex = line.IndexOf(':');

            separatorIndex = equalsIndex < 0
                ? colonIndex
                : colonIndex < 0
                    ? equalsIndex
                    : Math.Min(equalsIndex, colonIndex);

            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = line[..separatorIndex].Trim();

            if (!fieldsByKey.TryGetValue(key, out var field))
            {
                continue;
            }

            values[field.Key] = line[(separatorIndex + 1)..].Trim();
        }
    }

    /// <summary>
    /// Booleans are written in lowercase, and line breaks inside values become spaces so one value
    /// cannot spill onto extra lines.
    /// </summary>
    private static void SavePropertiesValues(string configPath, ConfigTemplate template, IReadOnlyDictionary<string, string> values)
    {
        var lines = File.Exists(configPath)
            ? File.ReadAllLines(configPath).ToList()
            : new List<string>();

        foreach (var field in template.Fields)
        {
            var value = GetValue(values, field);
            var formatted = LooksBoolean(field)
                ? IsTruthy(value) ? "true" : "false"
                : SanitizePropertyValue(value);

            SetPropertyLine(lines, field.Key, $"{field.Key}={formatted}");
        }

        File.WriteAllText(configPath, JoinLines(lines), Utf8NoBom);
    }

    private static string SanitizePropertyValue(string value)
    {
        return (value ?? string.Empty)
            .Replace('\r', ' ')
            .Replace('\n', ' ');
    }

    /// <summary>
    /// The key is regex-escaped, so dots match literally, and it must be followed by optional
    /// whitespace and ':' or '='. "port" therefore does not match "port2=1". Only the first match
    /// is replaced.
    /// </summary>
    private static void SetPropertyLine(List<string> lines, string key, string replacementLine)
    {
        var keyPattern = System.Text.RegularExpressions.Regex.Escape(key);

        for (var i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();

            if (trimmed.StartsWith("#") || trimmed.StartsWith("!"))
            {
                continue;
            }

            if (System.Text.RegularExpressions.Regex.IsMatch(
                    trimmed,
                    $"^{keyPattern}\\s*[:=]",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                lines[i] = replacementLine;
                return;
            }
        }

        lines.Add(replacementLine);
    }

    /// <summary>
    /// Every line is tested against every field. After the key comes '=' or whitespace, then either
    /// a quoted value, taken up to the first closing quote, or a run of characters stopping at ';'
    /// or '#'. Example: hostname "My Server" gives My Server, and maxPlayers = 10; gives 10.
    /// </summary>
    private static void LoadKeyValueLines(string configPath, ConfigTemplate template, Dictionary<string, string> values)
    {
        foreach (var rawLine in File.ReadAllLines(configPath))
        {
            var line = rawLine.Trim();

            if (string.IsNullOrWhiteSpace(line) ||
                line.StartsWith("#") ||
                line.StartsWith("//") ||
                line.StartsWith(";"))
            {
                continue;
            }

            foreach (var field in template.Fields)
            {
                var pattern = System.Text.RegularExpressions.Regex.Escape(field.Key);
                var match = System.Text.RegularExpressions.Regex.Match(
                    line,
                    $"^{pattern}\\s*(=|\\s)\\s*(\"(.*?)\"|([^;#]+))",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                if (!match.Success)
                {
                    continue;
                }

                var rawValue = match.Groups[3].Success
                    ? match.Groups[3].Value
                    : match.Groups[4].Value;

                values[field.Key] = rawValue.Trim().TrimEnd(';').Trim();
            }
        }
    }

    /// <summary>
    /// A field's Section is reused here as a line-style selector rather than as a section name; see
    /// BuildKeyValueLine.
    /// </summary>
    private static void SaveKeyValueLines(string configPath, ConfigTemplate template, IReadOnlyDictionary<string, string> values)
    {
        var lines = File.Exists(configPath)
            ? File.ReadAllLines(configPath).ToList()
            : new List<string>();

        foreach (var field in template.Fields)
        {
            var value = GetValue(values, field);
            var replacement = BuildKeyValueLine(field, value);
            SetGenericKeyLine(lines, field.Key, replacement);
        }

        File.WriteAllText(configPath, JoinLines(lines), Utf8NoBom);
    }

    /// <summary>
    /// Example for key "maxPlayers" with value 10: Section "space" gives "maxPlayers 10",
    /// "semicolon"/"arma"/"dayz" give "maxPlayers = 10;", and any other value gives
    /// "maxPlayers=10".
    /// </summary>
    private static string BuildKeyValueLine(ConfigTemplateField field, string value)
    {
        var key = field.Key;
        var formatted = ConvertCfgValue(field, value);
        var section = (field.Section ?? string.Empty).Trim();

        if (section.Equals("space", StringComparison.OrdinalIgnoreCase))
        {
            return $"{key} {formatted}";
        }

        if (section.Equals("semicolon", StringComparison.OrdinalIgnoreCase) ||
            section.Equals("arma", StringComparison.OrdinalIgnoreCase) ||
            section.Equals("dayz", StringComparison.OrdinalIgnoreCase))
        {
            return $"{key} = {formatted};";
        }

        return $"{key}={formatted}";
    }

    /// <summary>
    /// Booleans become 1/0, numeric values pass through unchanged, and anything else is quoted.
    /// Example: a Boolean "yes" becomes 1; a string My "X" becomes "My \"X\"".
    /// </summary>
    private static string ConvertCfgValue(ConfigTemplateField field, string value)
    {
        if (LooksBoolean(field))
        {
            return IsTruthy(value) ? "1" : "0";
        }

        if (LooksNumeric(field, value))
        {
            return value;
        }

        return $"\"{EscapeQuotes(value)}\"";
    }

    /// <summary>
    /// Matches the key followed by '=' or whitespace, so a line in any of the three styles above is
    /// found and rewritten. The whole line is replaced, dropping any trailing comment.
    /// </summary>
    private static void SetGenericKeyLine(List<string> lines, string key, string replacementLine)
    {
        var pattern = System.Text.RegularExpressions.Regex.Escape(key);

        for (var i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();

            if (trimmed.StartsWith("#") || trimmed.StartsWith("//") || trimmed.StartsWith(";"))
            {
                continue;
            }

            if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, $"^{pattern}\\s*(=|\\s)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                lines[i] = replacementLine;
                return;
            }
        }

        lines.Add(replacementLine);
    }

    /// <summary>
    /// Requires whitespace after the key, so an existing "key=value" line is not matched and a
    /// second "key value" line is appended instead.
    /// </summary>
    private static void SetSpaceCommandLine(List<string> lines, string key, string formattedValue)
    {
        var pattern = System.Text.RegularExpressions.Regex.Escape(key);

        for (var i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();

            if (trimmed.StartsWith("#") || trimmed.StartsWith("//") || trimmed.StartsWith(";"))
            {
                continue;
            }

            if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, $"^{pattern}\\s+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                lines[i] = $"{key} {formattedValue}";
                return;
            }
        }

        lines.Add($"{key} {formattedValue}");
    }

    /// <summary>
    /// Searches &lt;property&gt; elements at any depth and takes the first whose name attribute
    /// matches ignoring case; element and attribute names themselves are case-sensitive. A matching
    /// element without a value attribute falls back to the field's unexpanded DefaultValue.
    /// </summary>
    private static void LoadXmlPropertyValues(string configPath, ConfigTemplate template, Dictionary<string, string> values)
    {
        try
        {
            var document = XDocument.Load(configPath);

            foreach (var field in template.Fields)
            {
                var property = document
                    .Descendants("property")
                    .FirstOrDefault(x => string.Equals(x.Attribute("name")?.Value, field.Key, StringComparison.OrdinalIgnoreCase));

                if (property is not null)
                {
                    values[field.Key] = property.Attribute("value")?.Value ?? field.DefaultValue;
                }
            }
        }
        catch
        {
            // Keep defaults if file cannot be parsed.
        }
    }

    /// <summary>
    /// New property elements are added directly under the root even when existing ones are nested
    /// deeper. XDocument.Save chooses the encoding from the document's declaration instead of using
    /// Utf8NoBom.
    /// </summary>
    private static void SaveXmlPropertyValues(string configPath, ConfigTemplate template, IReadOnlyDictionary<string, string> values)
    {
        XDocument document;

        if (File.Exists(configPath))
        {
            // An unreadable XML file is left untouched and the error is passed to the caller.
            document = XDocument.Load(configPath);
        }
        else
        {
            document = CreateServerSettingsDocument();
        }

        var root = document.Root ?? new XElement("ServerSettings");

        if (document.Root is null)
        {
            document.Add(root);
        }

        foreach (var field in template.Fields)
        {
            var property = root
                .Descendants("property")
                .FirstOrDefault(x => string.Equals(x.Attribute("name")?.Value, field.Key, StringComparison.OrdinalIgnoreCase));

            if (property is null)
            {
                property = new XElement("property");
                property.SetAttributeValue("name", field.Key);
                root.Add(property);
            }

            property.SetAttributeValue("value", FormatValue(field, GetValue(values, field)));
        }

        document.Save(configPath);
    }

    private static XDocument CreateServerSettingsDocument()
    {
        return new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("ServerSettings"));
    }

    private static void LoadYamlLikeValues(string configPath, ConfigTemplate template, Dictionary<string, string> values)
    {
        foreach (var rawLine in File.ReadAllLines(configPath))
        {
            var line = rawLine.Trim();

            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
            {
                continue;
            }

            var colon = line.IndexOf(':');

            if (colon <= 0)
            {
                continue;
            }

            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim().Trim('"');

            var field = template.Fields.FirstOrDefault(candidate => string.Equals(candidate.Key, key, StringComparison.OrdinalIgnoreCase));

            if (field is not null)
            {
                values[field.Key] = value;
            }
        }
    }

    /// <summary>
    /// Numbers and booleans are written bare and in lowercase, so a Boolean "yes" becomes "true"
    /// through FormatValue. Other values are double-quoted with inner quotes escaped. Replacement
    /// lines carry no leading indentation.
    /// </summary>
    private static void SaveYamlLikeValues(string configPath, ConfigTemplate template, IReadOnlyDictionary<string, string> values)
    {
        var lines = File.Exists(configPath)
            ? File.ReadAllLines(configPath).ToList()
            : new List<string>();

        foreach (var field in template.Fields)
        {
            var value = GetValue(values, field);
            var formatted = LooksNumeric(field, value) || LooksBoolean(field)
                ? FormatValue(field, value).ToLowerInvariant()
                : $"\"{EscapeQuotes(value)}\"";

            SetYamlLine(lines, field.Key, $"{field.Key}: {formatted}");
        }

        File.WriteAllText(configPath, JoinLines(lines), Utf8NoBom);
    }

    /// <summary>
    /// Replaces the first non-comment line whose text before its first colon equals the key
    /// ignoring case; otherwise the line is appended at the end.
    /// </summary>
    private static void SetYamlLine(List<string> lines, string key, string replacementLine)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();

            if (trimmed.StartsWith("#"))
            {
                continue;
            }

            var colon = trimmed.IndexOf(':');

            if (colon <= 0)
            {
                continue;
            }

            var lineKey = trimmed[..colon].Trim();

            if (string.Equals(lineKey, key, StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = replacementLine;
                return;
            }
        }

        lines.Add(replacementLine);
    }

    /// <summary>
    /// Only an exact key match ignoring case is replaced. The new line is written as key, separator
    /// and value with no surrounding spaces, so the original spacing and any inline comment are
    /// lost.
    /// </summary>
    private static bool TryReplaceKeyValueLine(List<string> lines, int index, string key, string value, string separator)
    {
        var trimmed = lines[index].Trim();

        if (trimmed.StartsWith(';') || trimmed.StartsWith('#') || trimmed.StartsWith("//"))
        {
            return false;
        }

        var separatorIndex = trimmed.IndexOf(separator, StringComparison.Ordinal);

        if (separatorIndex <= 0)
        {
            return false;
        }

        var lineKey = trimmed[..separatorIndex].Trim();

        if (!string.Equals(lineKey, key, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        lines[index] = $"{key}{separator}{value}";
        return true;
    }

    /// <summary>
    /// Only double quotes are escaped and backslashes are left alone. Example: a"b becomes a\"b.
    /// </summary>
    private static string EscapeQuotes(string value)
    {
        return (value ?? string.Empty).Replace("\"", "\\\"");
    }

    /// <summary>
    /// Uses the platform newline and always ends with one, so an empty list produces a single
    /// newline.
    /// </summary>
    private static string JoinLines(List<string> lines)
    {
        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    /// <summary>
    /// Passing false means no byte order mark, so game servers that choke on a leading BOM can read
    /// the file.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);
}

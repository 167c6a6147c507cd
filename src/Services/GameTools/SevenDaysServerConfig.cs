/*
 * Edits property elements in an XML config while keeping its whitespace and comments. Update
 * parses the text, sets the value attribute of matching names, and appends properties that are not
 * found to the root. Write feeds the existing file, or a minimal skeleton, through Update.
 */
using System.Xml.Linq;

namespace ValnoVik.Services.GameTools;

/// <summary>7 Days to Die ships serverconfig.xml as flat &lt;property name=".." value=".."/> lines.
/// Editing the value in place keeps every comment the game's own installer wrote.</summary>
public static class SevenDaysServerConfig
{
    public static List<KeyValuePair<string, string>> Read(string path)
    {
        if (!File.Exists(path)) return new List<KeyValuePair<string, string>>();
        var doc = XDocument.Load(path, LoadOptions.PreserveWhitespace);
        // Searches at any depth. A property without a value attribute reads as an empty string.
        return doc.Descendants("property")
            .Where(e => e.Attribute("name") is not null)
            .Select(e => new KeyValuePair<string, string>(
                (string)e.Attribute("name")!, (string?)e.Attribute("value") ?? string.Empty))
            .ToList();
    }

    public static string Update(string xml, IDictionary<string, string> changes)
    {
        var doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
        var root = doc.Root ?? throw new InvalidOperationException("serverconfig.xml has no root element.");
        var pending = new Dictionary<string, string>(changes, StringComparer.OrdinalIgnoreCase);
        foreach (var element in root.Descendants("property"))
        {
            var name = (string?)element.Attribute("name");
            // Names match without case. Removing the key means later duplicate properties stay
            // untouched.
            if (name is not null && pending.Remove(name, out var value))
            {
                element.SetAttributeValue("value", value);
            }
        }
        foreach (var kv in pending)
        {
            // New properties go at the end of the root without surrounding whitespace, so they
            // share a line with their neighbours.
            root.Add(new XElement("property", new XAttribute("name", kv.Key), new XAttribute("value", kv.Value)));
        }
        // XDocument.ToString leaves out the declaration, so it is added back by hand, directly
        // before the root with no line break.
        return doc.Declaration is null ? doc.ToString(SaveOptions.DisableFormatting)
            : doc.Declaration + doc.ToString(SaveOptions.DisableFormatting);
    }

    public static void Write(string path, IDictionary<string, string> changes)
    {
        // A missing file starts as an empty ServerSettings root. The directory is not created
        // here.
        var existing = File.Exists(path) ? File.ReadAllText(path) : "<?xml version=\"1.0\"?>\n<ServerSettings>\n</ServerSettings>";
        File.WriteAllText(path, Update(existing, changes), new System.Text.UTF8Encoding(false));
    }
}

/*
 * Pairs a config file's existing text with proposed new text. HasChanges compares the two strings
 * ordinally, so only exact character differences count and ChangedLines plays no part.
 */
namespace ValnoVik.Models;

public sealed class ConfigPreviewResult
{
    public string ConfigPath { get; set; } = string.Empty;
    public bool FileExists { get; set; }
    public string ExistingText { get; set; } = string.Empty;
    public string NewText { get; set; } = string.Empty;
    public List<string> ChangedLines { get; set; } = new();

    public bool HasChanges => !string.Equals(ExistingText, NewText, StringComparison.Ordinal);
}

namespace ValnoVik.Models;

/// <summary>
/// An editable config file of a game profile. Format names the reader and writer used, for
/// example "ini", "json" or "properties".
/// </summary>
public sealed class ConfigTemplate
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public List<ConfigTemplateField> Fields { get; set; } = [];
}

/// <summary>
/// Section is empty for keys outside any section. Type is a name such as Boolean, Number or
/// Decimal; any other value is written as text.
/// </summary>
public sealed class ConfigTemplateField
{
    public string Key { get; set; } = string.Empty;
    public string Section { get; set; } = string.Empty;
    public string DefaultValue { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
}

namespace ValnoVik.Models;

public sealed class ConfigFileDefinition
{
    public string Name { get; set; } = string.Empty;

    // Path may include placeholders such as {installPath}.
    public string Path { get; set; } = string.Empty;
}

namespace ValnoVik.Models;

/// <summary>
/// Maps let one game profile expose multiple worlds or scenarios (for
/// example Factorio test/main, Minecraft Forge modpacks, or Valheim
/// styled worlds). The selected map can provide the game-native world name,
/// server name, seed, save name, and extra values that are not launch
/// arguments. Launch arguments themselves remain on GameServerPreset.
/// </summary>
public sealed class GameMapProfile
{
    /// <summary>
    /// Maps are matched by Id within a profile.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    // Map or scenario folder/name that the game should load.
    public string MapName { get; set; } = string.Empty;

    // Optional save/world name. Leave blank to reuse MapName.
    public string SaveName { get; set; } = string.Empty;

    public string Seed { get; set; } = string.Empty;
    public string WorkshopItemId { get; set; } = string.Empty;

    // Flexible high/low-level values. Use uppercase placeholders in
    // profile folder/save/launch templates. Set a value to "-" to remove it.
    public Dictionary<string, string> Settings { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    // Arguments passed directly to the game. Supports the same
    // placeholders as the profile launch template.
    public List<string> ExtraLaunchArguments { get; set; } = [];
}

using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// The install providers a game profile can name, and the rules that sort a profile by its
/// provider. A blank provider means SteamCmd, as the profile's default says.
/// </summary>
public static class GameInstallProvider
{
    public const string SteamCmd = "SteamCmd";
    public const string MinecraftJava = "MinecraftJava";
    public const string DirectDownload = "DirectDownload";
    public const string GitHubRelease = "GitHubRelease";
    public const string Manual = "Manual";

    public static IReadOnlyList<string> AllProviders { get; } = [SteamCmd, MinecraftJava, DirectDownload, GitHubRelease, Manual];

    /// <summary>
    /// A known provider comes back in its own spelling; an unknown one is kept (trimmed) so
    /// validation can report it.
    /// </summary>
    public static string Normalize(string? provider)
    {
        if (string.IsNullOrWhiteSpace(provider)) return SteamCmd;
        var trimmed = provider.Trim();
        return AllProviders.FirstOrDefault(known => known.Equals(trimmed, StringComparison.OrdinalIgnoreCase)) ?? trimmed;
    }

    public static bool IsSteamCmd(GameProfile profile) => Is(profile, SteamCmd);

    public static bool IsMinecraftJava(GameProfile profile) => Is(profile, MinecraftJava);

    public static bool IsExternal(GameProfile profile) => Is(profile, DirectDownload) || Is(profile, GitHubRelease);

    /// <summary>Every known provider but Manual downloads the server files itself.</summary>
    public static bool SupportsManagedInstall(GameProfile profile)
    {
        var provider = Normalize(profile.InstallProvider);
        return !provider.Equals(Manual, StringComparison.Ordinal) && AllProviders.Contains(provider);
    }

    private static bool Is(GameProfile profile, string provider) =>
        Normalize(profile.InstallProvider).Equals(provider, StringComparison.Ordinal);
}

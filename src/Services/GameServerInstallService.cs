/*
 * Sends a server install or update to the installer that matches the profile's normalized install
 * provider. The output messages of every installer are re-raised from this service's single
 * OutputReceived event. The constructor subscribes to each installer, and to the external one only
 * when it is supplied. Each install call first runs a hook on the server. It then picks SteamCMD,
 * Minecraft Java or the external installer, or throws for manual or unrecognized providers.
 */
using ValnoVik.Models;
using ValnoVik.Services.GameTools;

namespace ValnoVik.Services;

public sealed class GameServerInstallService
{
    private readonly SteamCmdService _steamCmd;
    private readonly MinecraftJavaServerInstallService _minecraftJava;
    private readonly ExternalServerInstallService? _external;

    public event EventHandler<string>? OutputReceived;

    /// <summary>
    /// The external installer is optional. Without it, external providers skip their branch and
    /// fall through to the remaining checks, ending in an exception.
    /// </summary>
    public GameServerInstallService(
        SteamCmdService steamCmd,
        MinecraftJavaServerInstallService minecraftJava,
        ExternalServerInstallService? external = null)
    {
        _steamCmd = steamCmd;
        _minecraftJava = minecraftJava;
        _external = external;
        if (_external is not null)
        {
            _external.OutputReceived += RelayOutput;
        }
        _steamCmd.OutputReceived += RelayOutput;
        _minecraftJava.OutputReceived += RelayOutput;
    }

    /// <summary>
    /// This overload always asks for a pre-update backup.
    /// </summary>
    public Task InstallOrUpdateAsync(ServerInstance server, GameProfile profile, bool validate, CancellationToken cancellationToken = default)
    {
        return InstallOrUpdateAsync(server, profile, validate, createPreUpdateBackup: true, cancellationToken);
    }

    public Task InstallOrUpdateAsync(ServerInstance server, GameProfile profile, bool validate, bool createPreUpdateBackup, CancellationToken cancellationToken = default)
    {
        // The hook runs before the provider is resolved, so it also runs when the call then throws
        // for a manual or unknown provider.
        Services.GameTools.GameToolsHooks.BeforeUpdate(server);
        var provider = GameInstallProvider.Normalize(profile.InstallProvider);

        if (provider.Equals("SteamCmd", StringComparison.OrdinalIgnoreCase))
        {
            return _steamCmd.InstallOrUpdateAsync(server, profile, validate, createPreUpdateBackup, cancellationToken);
        }

        if (provider.Equals("MinecraftJava", StringComparison.OrdinalIgnoreCase))
        {
            return InstallMinecraftAsync(server, profile, validate, createPreUpdateBackup, cancellationToken);
        }

        // External dispatch needs both an external provider and a supplied installer.
        if (GameInstallProvider.IsExternal(profile) && _external is not null)
        {
            return _external.InstallOrUpdateAsync(server, profile, validate, createPreUpdateBackup, cancellationToken);
        }

        if (provider.Equals("Manual", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"{profile.DisplayName} is configured for manual installation and cannot be installed automatically.");
        }

        throw new InvalidOperationException(
            $"Unknown install provider '{profile.InstallProvider}' for {profile.DisplayName}.");
    }

    public bool SupportsManagedInstall(GameProfile profile)
    {
        return GameInstallProvider.SupportsManagedInstall(profile);
    }

    private async Task InstallMinecraftAsync(
        ServerInstance server,
        GameProfile profile,
        bool validate,
        bool createPreUpdateBackup,
        CancellationToken cancellationToken)
    {
        await _minecraftJava.InstallOrUpdateAsync(server, profile, validate, createPreUpdateBackup, cancellationToken);
    }

    /// <summary>
    /// The sender is replaced with this service, so subscribers see it as the source whichever
    /// installer produced the message.
    /// </summary>
    private void RelayOutput(object? sender, string message)
    {
        OutputReceived?.Invoke(this, message);
    }
}

/*
 * Finds a server's install, backup, config and logs folders and opens them in the shell. Config
 * and logs folders come from the game profile looked up by the server's GameId. Each profile path
 * is expanded and anchored to the install path, and the first non-blank result is used. When that
 * result is not an existing directory, its parent folder is used instead.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class ServerFolderShortcutService
{
    private readonly AppHost _host;

    public ServerFolderShortcutService(AppHost host)
    {
        _host = host;
    }

    public string? GetInstallFolder(ServerInstance server) => server.InstallPath;

    /// <summary>
    /// Backups are kept per server under the folder BackupService writes them to, not inside the install path.
    /// </summary>
    public string GetBackupFolder(ServerInstance server) => _host.Backups.GetBackupRoot(server);

    public string? GetConfigFolder(ServerInstance server)
    {
        var profile = _host.Profiles.Get(server.GameId);
        if (profile is null) return null;

        // Template paths come before ConfigFiles paths, so a template's path is chosen whenever
        // one resolves.
        var configuredPath = profile.ConfigTemplates
            .Select(template => ResolveServerPath(server, template.FilePath))
            .Concat(profile.ConfigFiles.Select(config => ResolveServerPath(server, config.Path)))
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));

        if (string.IsNullOrWhiteSpace(configuredPath)) return null;
        // A path naming a file, or a folder not yet created, yields its parent; for example,
        // {installPath}\cfg\server.ini gives the cfg folder.
        return Directory.Exists(configuredPath) ? configuredPath : Path.GetDirectoryName(configuredPath);
    }

    public string? GetLogsFolder(ServerInstance server)
    {
        var profile = _host.Profiles.Get(server.GameId);
        if (profile is null || profile.LogPaths.Count == 0) return null;

        var configuredPath = profile.LogPaths
            .Select(path => ResolveServerPath(server, path))
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));

        if (string.IsNullOrWhiteSpace(configuredPath)) return null;
        return Directory.Exists(configuredPath) ? configuredPath : Path.GetDirectoryName(configuredPath);
    }

    public void OpenFolder(string? folder, string friendlyName, bool createIfMissing = true)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            MessageBox.Show(friendlyName + " is not configured for this server.", friendlyName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!Directory.Exists(folder))
        {
            if (!createIfMissing)
            {
                MessageBox.Show(friendlyName + " does not exist yet:\r\n\r\n" + folder, friendlyName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Directory.CreateDirectory(folder);
        }

        // UseShellExecute lets the shell open the folder path instead of running it as a program.
        Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
    }

    private static string? ResolveServerPath(ServerInstance server, string path)
    {
        // With InstallPath C:\srv, "{installPath}/logs" becomes C:\srv\logs; the placeholder match
        // ignores case, and a null InstallPath turns it into an empty string.
        var resolved = Environment.ExpandEnvironmentVariables(path)
            .Replace("{installPath}", server.InstallPath ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("/", "\\");

        // Rooted paths are only normalised; relative ones are joined onto the install path.
        if (Path.IsPathRooted(resolved)) return Path.GetFullPath(resolved);
        return Path.GetFullPath(Path.Combine(server.InstallPath ?? string.Empty, resolved));
    }
}

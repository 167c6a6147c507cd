using System.Diagnostics;
using System.IO.Compression;
using Microsoft.Win32;

namespace ValnoVik.Services;

/// <summary>
/// Looks for an existing steamcmd.exe on this computer, and downloads Valve's SteamCMD when none
/// is found.
/// </summary>
public sealed class SteamCmdDiscoveryService
{
    internal const string DownloadUrl = "https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip";
    private const string OfficialPageUrl = "https://developer.valvesoftware.com/wiki/SteamCMD";
    private const string ExecutableName = "steamcmd.exe";

    /// <summary>
    /// The current path wins when it still exists; then the app's own SteamCMD folder, the Steam
    /// client folder from the registry, PATH, and a shallow scan of each fixed drive.
    /// </summary>
    public Task<string?> FindSteamCmdAsync(string? currentPath, IProgress<string>? progress)
    {
        return Task.Run(() =>
        {
            progress?.Report("Looking for SteamCMD...");
            foreach (var candidate in CandidatePaths(currentPath))
            {
                if (IsSteamCmd(candidate))
                {
                    progress?.Report("SteamCMD found: " + candidate);
                    return Path.GetFullPath(candidate);
                }
            }

            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                progress?.Report("Scanning " + drive.RootDirectory.FullName + " for SteamCMD...");
                var found = ScanDrive(drive.RootDirectory.FullName);
                if (found is not null)
                {
                    progress?.Report("SteamCMD found: " + found);
                    return found;
                }
            }

            progress?.Report("SteamCMD was not found.");
            return (string?)null;
        });
    }

    /// <summary>Downloads SteamCMD into the app's SteamCMD folder and runs its first-time setup.</summary>
    public Task<string> InstallSteamCmdAsync(IProgress<string>? progress)
    {
        return DownloadAndSetUpAsync(new AppPaths().SteamCmd, line => progress?.Report(line), CancellationToken.None);
    }

    public void OpenOfficialSteamCmdPage()
    {
        Process.Start(new ProcessStartInfo(OfficialPageUrl) { UseShellExecute = true });
    }

    internal static async Task<string> DownloadAndSetUpAsync(string folder, Action<string> report, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(folder);
        var zipPath = Path.Combine(folder, "steamcmd.zip");
        report("Downloading SteamCMD from Valve...");
        try
        {
            using (var response = await SharedHttp.Downloads.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using var file = File.Create(zipPath);
                await response.Content.CopyToAsync(file).ConfigureAwait(false);
            }

            report("Extracting SteamCMD...");
            var root = Path.GetFullPath(folder);
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The SteamCMD archive holds a path outside its folder: " + entry.FullName);
                    if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                }
            }
        }
        finally
        {
            try { File.Delete(zipPath); } catch (IOException) { }
        }

        var executable = Path.Combine(folder, ExecutableName);
        if (!File.Exists(executable))
            throw new InvalidDataException("The SteamCMD download did not contain " + ExecutableName + ".");
        MarkExecutable(executable);

        report("Running SteamCMD first-time setup...");
        var run = await SteamCmdService.RunSteamCmdAsync(executable, "+quit", report, cancellationToken).ConfigureAwait(false);
        if (run.ExitCode != 0 && run.ExitCode != 7)
            throw new InvalidOperationException($"SteamCMD first-time setup failed (exit code {run.ExitCode}).{SteamCmdService.FormatOutput(run.Output)}");

        report("SteamCMD is installed: " + executable);
        return executable;
    }

    /// <summary>
    /// Zip extraction keeps no Unix file mode, so outside Windows the extracted program gets its
    /// execute bit back before it is started.
    /// </summary>
    private static void MarkExecutable(string path)
    {
        if (Environment.OSVersion.Platform != PlatformID.Unix) return;
        using var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + path + "\"") { UseShellExecute = false, CreateNoWindow = true });
        chmod?.WaitForExit();
    }

    private static IEnumerable<string> CandidatePaths(string? currentPath)
    {
        if (!string.IsNullOrWhiteSpace(currentPath))
        {
            var trimmed = currentPath!.Trim();
            yield return trimmed;
            yield return Path.Combine(trimmed, ExecutableName);
        }

        yield return Path.Combine(new AppPaths().SteamCmd, ExecutableName);

        var steamPath = ReadSteamClientPath();
        if (!string.IsNullOrWhiteSpace(steamPath))
            yield return Path.Combine(steamPath!, ExecutableName);

        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
        {
            if (!string.IsNullOrWhiteSpace(folder))
                yield return Path.Combine(folder.Trim(), ExecutableName);
        }
    }

    private static string? ReadSteamClientPath()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            return key?.GetValue("SteamPath") as string;
        }
        catch (Exception ex)
        {
            QuietLog.Ignored(ex);
            return null;
        }
    }

    /// <summary>Looks in steamcmd folders at the drive root and one level below it.</summary>
    private static string? ScanDrive(string root)
    {
        foreach (var folder in SafeDirectories(root))
        {
            var direct = Path.Combine(folder, ExecutableName);
            if (IsSteamCmd(direct)) return direct;
            foreach (var child in SafeDirectories(folder))
            {
                if (!Path.GetFileName(child).Equals("steamcmd", StringComparison.OrdinalIgnoreCase)) continue;
                var nested = Path.Combine(child, ExecutableName);
                if (IsSteamCmd(nested)) return nested;
            }
        }
        return null;
    }

    private static IEnumerable<string> SafeDirectories(string folder)
    {
        try
        {
            return Directory.GetDirectories(folder);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return [];
        }
    }

    private static bool IsSteamCmd(string path) =>
        File.Exists(path) && Path.GetFileName(path).Equals(ExecutableName, StringComparison.OrdinalIgnoreCase);
}

/*
 * Runs battlegroup management commands through cmd.exe, lists Hyper-V VMs and checks host
 * prerequisites through PowerShell scripts that print compressed JSON, and zips the data folder
 * into rotated backups. Every process this class starts goes through RunAsync, which applies a
 * timeout and returns the exit code with stdout and stderr joined. Callers then either check the
 * exit code or parse the first output line.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using ValnoVik.Models;

namespace ValnoVik.Services.GameTools;

/// <summary>
/// Dune: Awakening Funcom Server Tools analogue. Battlegroups run as Hyper-V VMs
/// on the host: the management operations (battlegroup.bat) map to the VM
/// lifecycle, and VM state comes from Get-VM.
/// </summary>
public static class DuneTools
{
    /// <summary>
    /// Settings keys read through GameToolSupport.Setting: the command keys replace the default
    /// battlegroup.bat line from Command, the filter narrows GetVmsAsync, and the folder feeds
    /// BackupData.
    /// </summary>
    public const string StartCommandKey = "Dune.StartCommand";
    public const string StopCommandKey = "Dune.StopCommand";
    public const string StatusCommandKey = "Dune.StatusCommand";
    public const string VmNameFilterKey = "Dune.VmNameFilter";
    public const string DataFolderKey = "Dune.DataFolder";

    /// <summary>
    /// Matches any id starting with "dune" in any case, such as "Dune-Awakening"; a null id gives
    /// false because the lifted result is compared with true.
    /// </summary>
    public static bool IsDune(string gameId) =>
        gameId?.StartsWith("dune", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// The interpolated text is the fallback handed to GameToolSupport.Setting; e.g. verb "stop"
    /// gives "battlegroup.bat stop".
    /// </summary>
    public static string Command(ServerInstance server, string key, string verb) =>
        GameToolSupport.Setting(server, key, $@"battlegroup.bat {verb}");

    public static async Task<(int ExitCode, string Output)> RunBattlegroupAsync(
        ServerInstance server, string key, string verb, TimeSpan timeout, CancellationToken ct)
    {
        var commandLine = Command(server, key, verb);
        // Reject obvious shell-escape / chaining tokens so a malicious profile
        // can not abuse cmd.exe /c to run arbitrary commands.
        if (commandLine.IndexOfAny(new[] { '&', '|', '>', '<', '^', '%', '\r', '\n' }) >= 0)
        {
            throw new InvalidOperationException(
                "Battlegroup commands may not contain &, |, <, >, ^, % or line breaks.");
        }
        // The whole line is a single argument after /c and runs in the install folder (or the
        // current directory when that folder is missing); the exit code and merged output come
        // back unchanged.
        return await RunAsync("cmd.exe", new[] { "/c", commandLine },
            server.InstallPath, timeout, ct).ConfigureAwait(false);
    }

    public sealed record VmInfo(string Name, string State, int CpuUsage, long MemoryAssigned, string Uptime);

    /// <summary>
    /// Enumerates Hyper-V VMs (via the Hyper-V PowerShell module), optionally
    /// filtered by a name pattern from settings.
    /// </summary>
    public static async Task<IReadOnlyList<VmInfo>> GetVmsAsync(ServerInstance server, CancellationToken ct)
    {
        // ConvertTo-Json emits an object (not an array) for a single VM;
        // ParseVmJson accepts both.  If the Hyper-V module is not loadable,
        // the process exits non-zero, which is surfaced as an error.
        var (exit, text) = await RunAsync("powershell.exe",
            new[]
            {
                "-NoProfile", "-NonInteractive", "-Command",
                "Get-VM | Select-Object Name,@{n='State';e={[string]$_.State}},CPUUsage,MemoryAssigned,@{n='Uptime';e={[string]$_.Uptime}} | ConvertTo-Json -Compress"
            },
            server.InstallPath, TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        // The exception message carries the merged stdout and stderr text, so the PowerShell error
        // reaches the user.
        if (exit != 0)
        {
            throw new InvalidOperationException(
                "Get-VM failed (Hyper-V module missing or not running as a Hyper-V Administrator): " + text.Trim());
        }
        // An empty filter keeps every VM; otherwise it is a case-insensitive substring, e.g. "bg1"
        // keeps "Host-BG1-map" and drops "Host-BG2".
        var filter = GameToolSupport.Setting(server, VmNameFilterKey, string.Empty);
        // With -Compress the JSON is the single first line of stdout; stderr text follows it.
        var jsonLine = text.Split('\n')[0].Trim();
        // Output that does not start as a JSON array or object, such as empty output, becomes an
        // empty list instead of reaching the parser.
        if (!jsonLine.StartsWith('[') && !jsonLine.StartsWith('{')) jsonLine = string.Empty;
        return ParseVmJson(jsonLine).Where(v =>
            filter.Length == 0 || v.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public static IReadOnlyList<VmInfo> ParseVmJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<VmInfo>();
        var root = JsonNode.Parse(json);
        // A single VM arrives as a bare object and is wrapped in a one-element array, so
        // {"Name":"a",...} still yields one VmInfo.
        var items = root as JsonArray ?? new JsonArray(root);
        return items.Where(i => i is not null).Select(i => new VmInfo(
            i!["Name"]?.ToString() ?? "",
            i["State"]?.ToString() ?? "",
            int.TryParse(i["CPUUsage"]?.ToString(), out var c) ? c : 0,
            long.TryParse(i["MemoryAssigned"]?.ToString(), out var mem) ? mem : 0,
            i["Uptime"]?.ToString() ?? "")).ToList();
    }

    /// <summary>Zips the battlegroup data folder with dated rotation.</summary>
    public static string BackupData(ServerInstance server, int keep)
    {
        var dataFolder = GameToolSupport.Setting(server, DataFolderKey, string.Empty);
        if (dataFolder.Length == 0 || !Directory.Exists(dataFolder))
        {
            throw new DirectoryNotFoundException("Set the battlegroup data folder (Dune.DataFolder) first.");
        }
        // Archives go into a fixed subfolder of the install path with the "dune_data" prefix; keep
        // is passed on to ZipRotated and its string result is returned as is.
        var backupFolder = Path.Combine(server.InstallPath, "elsatia-world-backups");
        return GameToolSupport.ZipRotated(dataFolder, backupFolder, "dune_data", keep);
    }

    public sealed record PrereqResult(string Check, bool Ok, string Detail);

    /// <summary>Best-effort Hyper-V and host prerequisite checks.</summary>
    public static async Task<IReadOnlyList<PrereqResult>> CheckPrerequisitesAsync(ServerInstance server, CancellationToken ct)
    {
        var results = new List<PrereqResult>();
        var (exit, json) = await RunAsync("powershell.exe",
            new[]
            {
                "-NoProfile", "-NonInteractive", "-Command",
                "$cs=Get-CimInstance Win32_ComputerSystem; $os=Get-CimInstance Win32_OperatingSystem; [pscustomobject]@{Hypervisor=$cs.HypervisorPresent; RamGB=[math]::Round($cs.TotalPhysicalMemory/1GB,1); HyperVModule=[bool](Get-Module -ListAvailable Hyper-V); Caption=$os.Caption} | ConvertTo-Json -Compress"
            },
            server.InstallPath, TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        JsonNode? info = null;
        // A failed script or unparsable output leaves info null, so every JSON-based check below
        // reads as false or 0 and the caption becomes "unknown".
        try { info = exit == 0 ? JsonNode.Parse(json) : null; } catch { }
        var hypervisor = string.Equals(info?["Hypervisor"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        var hvModule = string.Equals(info?["HyperVModule"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        // RamGB is rounded to one decimal by the script and parsed with the invariant culture, so
        // "31.9" reads as 31.9 on comma-decimal hosts and then fails the 32 GB check.
        var ram = double.TryParse(info?["RamGB"]?.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : 0;
        var caption = info?["Caption"]?.ToString() ?? "unknown";

        results.Add(new PrereqResult("Hyper-V running", hypervisor, hypervisor ? "Hypervisor present" : "Enable Hyper-V and reboot"));
        results.Add(new PrereqResult("Hyper-V PowerShell module", hvModule, hvModule ? "Available" : "Install Hyper-V management tools"));
        results.Add(new PrereqResult("Windows edition",
            !caption.Contains("Home", StringComparison.OrdinalIgnoreCase), caption));
        results.Add(new PrereqResult("Memory", ram >= 32, $"{ram} GB (32 GB+ recommended)"));
        try
        {
            // The root of the fully qualified install path selects the drive, e.g. D:\Servers\bg
            // gives D:\; an invalid path lands in the catch as a failed check.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(server.InstallPath))!);
            // Integer division truncates: 150,000,000,000 bytes / 1024 / 1024 / 1024 gives 139,
            // not 139.7.
            var freeGb = drive.AvailableFreeSpace / 1024 / 1024 / 1024;
            results.Add(new PrereqResult("Free disk", freeGb >= 100, $"{freeGb} GB free (100 GB+ recommended)"));
        }
        catch (Exception ex)
        {
            results.Add(new PrereqResult("Free disk", false, ex.Message));
        }
        var bat = File.Exists(Path.Combine(server.InstallPath, "battlegroup.bat"));
        results.Add(new PrereqResult("battlegroup.bat", bat, bat ? "Found" : "Not found in install folder"));
        return results;
    }

    internal static async Task<(int ExitCode, string Output)> RunAsync(
        string file, IEnumerable<string> args, string workDir, TimeSpan timeout, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(file)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Directory.Exists(workDir) ? workDir : Environment.CurrentDirectory
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException($"Could not start {file}");
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        // Both pipes are drained concurrently before the wait, so a child that fills one pipe does
        // not stall while nothing reads it.
        var outTask = process.StandardOutput.ReadToEndAsync(timeoutCts.Token);
        var errTask = process.StandardError.ReadToEndAsync(timeoutCts.Token);
        try
        {
            await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            // Cancellation by the caller propagates as OperationCanceledException; otherwise the
            // linked source fired from the timeout and a TimeoutException is thrown.
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"{file} timed out.");
        }
        var output = await outTask.ConfigureAwait(false);
        var error = await errTask.ConfigureAwait(false);
        // stderr follows stdout with no separator, which is why GetVmsAsync reads only the first
        // line.
        return (process.ExitCode, output + error);
    }
}

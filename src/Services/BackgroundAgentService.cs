using System.Diagnostics;
using Microsoft.Win32;

namespace ValnoVik.Services;

/// <summary>
/// The same executable relaunched with the hidden <c>--agent</c> switch becomes a tray-only host
/// process that owns the background automation. Stopping the agent never touches a running server process.
///
/// Registration is plain per-user code, no admin rights:
///  * logon:  HKCU\Software\Microsoft\Windows\CurrentVersion\Run\Obli-ServerManager-StorePreview-Agent
///  * manual: <c>--register-agent</c> / <c>--unregister-agent</c> / <c>--stop-agent</c> maintenance switches.
/// </summary>
public static class BackgroundAgentService
{
    public const string AgentArgument = "--agent";
    public const string RegisterArgument = "--register-agent";
    public const string UnregisterArgument = "--unregister-agent";
    public const string StopArgument = "--stop-agent";

    /// <summary>Session-local mutex and stop event names are stable app identities (like RunValueName).</summary>
    public const string InstanceMutexName = @"Local\ValnoVik.StorePreview.Agent.Instance.v1";
    /// <summary>
    /// The Local prefix scopes both names to the current logon session, so each signed-in user gets
    /// their own agent.
    /// </summary>
    public const string StopEventName = @"Local\ValnoVik.StorePreview.Agent.Stop.v1";

    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "Obli-ServerManager-StorePreview-Agent";

    /// <summary>
    /// The WinForms executable path: ValnoVik.exe itself, also under Mono, where the process path
    /// is the runtime's.
    /// </summary>
    public static string ExecutablePath => Application.ExecutablePath;

    /// <summary>True when any Obli process currently owns the agent role on this logon session.</summary>
    public static bool IsAgentRunning()
    {
        // A held named mutex is the single-instance anchor: TryOpenExisting returns false once the
        // owning agent process exits, so a crashed agent never lingers as "running".
        if (Mutex.TryOpenExisting(InstanceMutexName, out var probe))
        {
            probe.Dispose();
            return true;
        }

        return false;
    }

    public static bool IsRegisteredAtLogon()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        var value = key?.GetValue(RunValueName) as string;
        // A blank value counts as not registered.
        return !string.IsNullOrWhiteSpace(value);
    }

    public static void SetRegisteredAtLogon(bool enabled, string? exePath = null)
    {
        // CreateSubKey opens or creates the per-user Run key, which needs no elevation.
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath)
            ?? throw new InvalidOperationException("Could not open the Windows startup registry key.");
        if (!enabled)
        {
            // Unregistering when the value is absent is not an error.
            key.DeleteValue(RunValueName, throwOnMissingValue: false);
            return;
        }

        var path = exePath ?? ExecutablePath;
        // The path is quoted so spaces in the install folder do not split the command line at
        // logon.
        key.SetValue(RunValueName, $"\"{path}\" {AgentArgument}");
    }

    /// <summary>Starts the tray-only agent process; safe to call when one is already running.</summary>
    public static bool EnsureAgentRunning()
    {
        // Returns false both when an agent is already running and when starting fails; the agent
        // itself also exits early on a duplicate launch.
        if (IsAgentRunning())
        {
            return false;
        }

        // Shell execute is off so CreateNoWindow applies and no console or window flashes.
        var startInfo = new ProcessStartInfo(ExecutablePath, AgentArgument)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory
        };
        using var process = Process.Start(startInfo);
        return process is not null;
    }

    /// <summary>Asks a running agent to exit its message loop. Servers keep running; returns false when no agent exists.</summary>
    public static bool RequestAgentStop()
    {
        // The event only exists while an agent holds it open, so a missing event means no agent to
        // stop.
        if (!EventWaitHandle.TryOpenExisting(StopEventName, out var stop))
        {
            return false;
        }

        using (stop)
        {
            stop.Set();
        }

        return true;
    }

    /// <summary>
    /// Handles the <c>--register-agent</c> / <c>--unregister-agent</c> / <c>--stop-agent</c>
    /// maintenance switches. Returns true when the process should exit after the switch.
    /// </summary>
    public static bool TryHandleMaintenanceSwitch(string[] args, out int exitCode)
    {
        exitCode = 0;
        try
        {
            // Switches are matched case-insensitively anywhere in args; if several are present,
            // register wins, then unregister, then stop.
            if (args.Any(a => a.Equals(RegisterArgument, StringComparison.OrdinalIgnoreCase)))
            {
                SetRegisteredAtLogon(true);
                return true;
            }

            if (args.Any(a => a.Equals(UnregisterArgument, StringComparison.OrdinalIgnoreCase)))
            {
                SetRegisteredAtLogon(false);
                // Unregistering also stops a running agent so it does not keep running until the
                // next logon.
                RequestAgentStop();
                return true;
            }

            if (args.Any(a => a.Equals(StopArgument, StringComparison.OrdinalIgnoreCase)))
            {
                RequestAgentStop();
                return true;
            }
        }
        catch
        {
            // Any registry or signalling failure still ends the process, with exit code 1.
            exitCode = 1;
            return true;
        }

        return false;
    }
}

/*
 * Runs a fixed series of checks against one ServerInstance and records each outcome as a Pass,
 * Warning or Fail item in a PreflightCheckResult, then derives a one-line summary from that
 * result's error and warning counts. Each check appends its own items. Checks that depend on the
 * install folder or game profile return early when those are absent or invalid, so a problem
 * already reported is not reported again. Profile data comes from AppHost.Profiles and process
 * state from AppHost.Processes. The file, disk and socket probes touch the live environment, so
 * results hold only for the moment Check runs.
 */
using ValnoVik.Models;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ValnoVik.Services
{
    // Preflight inspects a server's configuration and environment before we attempt to start it.
    // It checks that the game profile exists, that required files are present, that ports are
    // available, and that there isn't already a process running.
    public sealed class ServerPreflightService
    {
        /// <summary>
        /// Host whose profile registry and process tracker are read by the profile, runtime and
        /// already-running checks.
        /// </summary>
        private readonly AppHost _host;

        public ServerPreflightService(AppHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Items are appended in the order of the calls below, which is the order they appear in
        /// the report. Summary must be built last because BuildSummary reads counts over the
        /// finished item list; for example, one Fail and two Warnings give "Failed - 1 blocking
        /// issue(s), 2 warning(s)."
        /// </summary>
        public PreflightCheckResult Check(ServerInstance server)
        {
            var result = new PreflightCheckResult
            {
                ServerName = server.Name
            };

            CheckGameProfile(server, result);
            CheckInstallPath(server, result);
            CheckExecutableAndGameRequirements(server, result);
            CheckWriteAccess(server, result);
            CheckDiskSpace(server, result);
            CheckPorts(server, result);
            CheckAlreadyRunning(server, result);
            CheckLaunchArguments(server, result);

            result.Summary = BuildSummary(result);

            return result;
        }

        private void CheckGameProfile(ServerInstance server, PreflightCheckResult result)
        {
            // A blank ID fails here. The runtime check repeats the profile lookup and adds no item
            // when that lookup returns null.
            if (string.IsNullOrWhiteSpace(server.GameId))
            {
                result.Items.Add(PreflightCheckItem.Fail(
                    "Game Profile",
                    "This server does not have a game ID assigned."));
                return;
            }

            var profile = _host.Profiles.Get(server.GameId);

            if (profile == null)
            {
                result.Items.Add(PreflightCheckItem.Fail(
                    "Game Profile",
                    "No game profile was found for game ID: " + server.GameId));
                return;
            }

            result.Items.Add(PreflightCheckItem.Pass(
                "Game Profile",
                "Game profile found: " + profile.DisplayName));
        }

        private static void CheckInstallPath(ServerInstance server, PreflightCheckResult result)
        {
            if (string.IsNullOrWhiteSpace(server.InstallPath))
            {
                result.Items.Add(PreflightCheckItem.Fail(
                    "Install Path",
                    "No install path is configured."));
                return;
            }

            if (!Directory.Exists(server.InstallPath))
            {
                result.Items.Add(PreflightCheckItem.Fail(
                    "Install Path",
                    "Install path does not exist: " + server.InstallPath));
                return;
            }

            result.Items.Add(PreflightCheckItem.Pass(
                "Install Path",
                "Install path exists: " + server.InstallPath));
        }

        /// <summary>
        /// This method looks up the profile again rather than sharing the lookup from
        /// CheckGameProfile. It stays silent when the profile or install folder is missing, since
        /// those checks have already added a Fail.
        /// </summary>
        private void CheckExecutableAndGameRequirements(ServerInstance server, PreflightCheckResult result)
        {
            var profile = _host.Profiles.Get(server.GameId);
            if (profile == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(server.InstallPath) || !Directory.Exists(server.InstallPath))
            {
                return;
            }

            var executablePath = _host.Profiles.ResolveExecutable(profile, server);

            if (File.Exists(executablePath))
            {
                result.Items.Add(PreflightCheckItem.Pass(
                    "Server Runtime",
                    "Runtime/executable found: " + executablePath));
            }
            else
            {
                // When ExecutableFromPath is set, the runtime is expected to be found through
                // JAVA_HOME or PATH. The message therefore names the runtime rather than the
                // resolved path.
                var missingRequired = profile.ExecutableFromPath
                    ? "Required runtime '" + profile.ServerExecutable + "' was not found in JAVA_HOME or PATH."
                    : "Server executable was not found: " + executablePath;

                result.Items.Add(PreflightCheckItem.Fail("Server Runtime", missingRequired));
            }

            // The jar, EULA and Java version checks below apply only to profiles for which
            // IsMinecraftJava returns true.
            if (!GameInstallProvider.IsMinecraftJava(profile))
            {
                return;
            }

            // The jar is expected directly inside the install folder under the fixed name
            // server.jar.
            var serverJarPath = Path.Combine(server.InstallPath, "server.jar");

            if (File.Exists(serverJarPath))
            {
                result.Items.Add(PreflightCheckItem.Pass(
                    "Minecraft Server JAR",
                    "Minecraft server JAR found: " + serverJarPath));
            }
            else
            {
                result.Items.Add(PreflightCheckItem.Fail(
                    "Minecraft Server JAR",
                    "server.jar is missing. Run Install / Update for this server first."));
            }

            if (!MinecraftJavaServerInstallService.IsEulaAccepted(server.InstallPath))
            {
                result.Items.Add(PreflightCheckItem.Fail(
                    "Minecraft EULA",
                    "Minecraft's EULA has not been accepted. Review https://aka.ms/MinecraftEULA, then open the Minecraft EULA configuration for this server and set eula=true."));
            }
            else
            {
                result.Items.Add(PreflightCheckItem.Pass(
                    "Minecraft EULA",
                    "Minecraft EULA acceptance is present in eula.txt."));
            }

            // Probing the version needs a runnable executable. If it is missing, the Server
            // Runtime Fail above already covers it, so the version check is skipped.
            if (!File.Exists(executablePath))
            {
                return;
            }

            // The required major version comes from installed metadata first. Missing metadata or
            // a value of 0 or less falls back to the cached setting. A setting that does not parse
            // leaves 0, which turns off the minimum comparison. For example, with no metadata and
            // a setting of "21", an installed Java 17 produces a Fail.
            var requiredJavaMajor = MinecraftJavaServerInstallService.TryReadInstalledMetadata(server.InstallPath)?.RequiredJavaMajor ?? 0;
            if (requiredJavaMajor <= 0 && server.Settings.TryGetValue("minecraftRequiredJavaMajor", out var cachedRequiredJava))
            {
                _ = int.TryParse(cachedRequiredJava, out requiredJavaMajor);
            }

            // A version that cannot be read is only a Warning. Any output from the probe is
            // appended, and Trim drops the trailing space when that output is empty.
            if (!MinecraftJavaServerInstallService.TryGetJavaMajorVersion(executablePath, out var actualJavaMajor, out var versionOutput))
            {
                result.Items.Add(PreflightCheckItem.Warning(
                    "Java Version",
                    $"Java was found, but its version could not be determined. {versionOutput}".Trim()));
            }
            else if (requiredJavaMajor > 0 && actualJavaMajor < requiredJavaMajor)
            {
                result.Items.Add(PreflightCheckItem.Fail(
                    "Java Version",
                    $"Minecraft requires Java {requiredJavaMajor} or newer, but Java {actualJavaMajor} is installed."));
            }
            else
            {
                // The suffix appears only when a minimum is known, for example "Java 21 detected
                // (required: 17+)."
                var requirementText = requiredJavaMajor > 0
                    ? $" (required: {requiredJavaMajor}+)"
                    : string.Empty;

                result.Items.Add(PreflightCheckItem.Pass(
                    "Java Version",
                    $"Java {actualJavaMajor} detected{requirementText}."));
            }
        }

        /// <summary>
        /// Nothing is reported when the folder is missing, because CheckInstallPath already failed
        /// it.
        /// </summary>
        private static void CheckWriteAccess(ServerInstance server, PreflightCheckResult result)
        {
            if (string.IsNullOrWhiteSpace(server.InstallPath) || !Directory.Exists(server.InstallPath))
            {
                return;
            }

            // The GUID in "N" form gives the probe file a unique name so it cannot clash with an
            // existing file or with another concurrent check.
            var testPath = Path.Combine(server.InstallPath, ".elsatia_write_test_" + Guid.NewGuid().ToString("N") + ".tmp");

            // Any exception from either the write or the delete is reported as a Fail.
            try
            {
                File.WriteAllText(testPath, "test");
                File.Delete(testPath);

                result.Items.Add(PreflightCheckItem.Pass(
                    "Write Access",
                    "Server install folder is writable."));
            }
            catch (Exception ex)
            {
                result.Items.Add(PreflightCheckItem.Fail(
                    "Write Access",
                    "Cannot write to the server install folder. " + ex.Message));
            }
        }

        private static void CheckDiskSpace(ServerInstance server, PreflightCheckResult result)
        {
            if (string.IsNullOrWhiteSpace(server.InstallPath) || !Directory.Exists(server.InstallPath))
            {
                return;
            }

            try
            {
                // GetPathRoot yields an empty root for a relative path, which leads to the Warning
                // below instead of an exception.
                var root = Path.GetPathRoot(server.InstallPath);
                if (string.IsNullOrWhiteSpace(root))
                {
                    result.Items.Add(PreflightCheckItem.Warning(
                        "Disk Space",
                        "Could not determine the drive root for this server."));
                    return;
                }

                var drive = new DriveInfo(root);
                // Integer division truncates to whole gigabytes. For example, 5.9 GB free gives 5
                // and passes, while 4.99 GB gives 4 and warns. Low space is only a Warning and
                // never blocks the start.
                var freeGb = drive.AvailableFreeSpace / 1024 / 1024 / 1024;

                if (freeGb < 5)
                {
                    result.Items.Add(PreflightCheckItem.Warning(
                        "Disk Space",
                        $"Only {freeGb} GB free. Recommended minimum is 5 GB."));
                }
                else
                {
                    result.Items.Add(PreflightCheckItem.Pass(
                        "Disk Space",
                        $"{freeGb} GB free."));
                }
            }
            catch (Exception ex)
            {
                // Drive errors, such as an unready or unsupported drive, degrade to a Warning
                // rather than a Fail.
                result.Items.Add(PreflightCheckItem.Warning(
                    "Disk Space",
                    "Could not check disk space. " + ex.Message));
            }
        }

        private static void CheckPorts(ServerInstance server, PreflightCheckResult result)
        {
            // An empty port map is only a Warning, because some profiles may not need ports.
            if (server.Ports.Count == 0)
            {
                result.Items.Add(PreflightCheckItem.Warning(
                    "Ports",
                    "No ports are configured for this server."));
                return;
            }

            foreach (var pair in server.Ports)
            {
                var portName = pair.Key;
                var portValue = pair.Value;

                // Valid ports are 1 to 65535. An out-of-range entry fails, and the loop continues
                // with the remaining entries.
                if (portValue <= 0 || portValue > 65535)
                {
                    result.Items.Add(PreflightCheckItem.Fail(
                        "Ports",
                        $"{portName} has an invalid port number: {portValue}"));
                    continue;
                }

                // Each port is probed on both TCP and UDP, whichever the game actually uses. The
                // port counts as in use if either bind fails.
                var tcpFree = IsTcpPortFree(portValue);
                var udpFree = IsUdpPortFree(portValue);

                if (!tcpFree || !udpFree)
                {
                    result.Items.Add(PreflightCheckItem.Fail(
                        "Ports",
                        $"{portName} port {portValue} is already in use."));
                }
                else
                {
                    result.Items.Add(PreflightCheckItem.Pass(
                        "Ports",
                        $"{portName} port {portValue} is available."));
                }
            }
        }

        private void CheckAlreadyRunning(ServerInstance server, PreflightCheckResult result)
        {
            try
            {
                // An entry whose process has already exited counts as not running. Any exception
                // from the lookup becomes a Warning, because the status is unknown rather than
                // known bad.
                var process = _host.Processes.TryGetProcess(server.Id);

                if (process != null && !process.HasExited)
                {
                    result.Items.Add(PreflightCheckItem.Fail(
                        "Already Running",
                        "This server already has a running process."));
                    return;
                }

                result.Items.Add(PreflightCheckItem.Pass(
                    "Already Running",
                    "No running process was found for this server."));
            }
            catch (Exception ex)
            {
                result.Items.Add(PreflightCheckItem.Warning(
                    "Already Running",
                    "Could not confirm process status. " + ex.Message));
            }
        }

        private static void CheckLaunchArguments(ServerInstance server, PreflightCheckResult result)
        {
            // An empty list is only a Warning. Otherwise the configured arguments are shown joined
            // by single spaces.
            if (server.ExtraLaunchArguments.Count == 0)
            {
                result.Items.Add(PreflightCheckItem.Warning(
                    "Launch Arguments",
                    "No extra launch arguments are configured. This may be fine if the game profile provides defaults."));
            }
            else
            {
                result.Items.Add(PreflightCheckItem.Pass(
                    "Launch Arguments",
                    string.Join(" ", server.ExtraLaunchArguments)));
            }
        }

        /// <summary>
        /// The probe binds on all interfaces. Any exception, not only address-in-use, is treated as
        /// the port being taken.
        /// </summary>
        private static bool IsTcpPortFree(int port)
        {
            TcpListener? listener = null;

            try
            {
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // The listener is stopped in every case so the probe releases the port before the
                // server tries to bind it.
                listener?.Stop();
            }
        }

        private static bool IsUdpPortFree(int port)
        {
            try
            {
                // Disposing the client closes the bound socket, so the probed port is released
                // straight away.
                using var client = new UdpClient();
                client.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string BuildSummary(PreflightCheckResult result)
        {
            // Errors take precedence. Warnings are counted in the failed summary but only decide
            // the outcome when no Fail exists.
            if (result.ErrorCount > 0)
            {
                return $"Failed - {result.ErrorCount} blocking issue(s), {result.WarningCount} warning(s).";
            }

            if (result.WarningCount > 0)
            {
                return $"Passed with warnings - {result.WarningCount} warning(s).";
            }

            return "Passed - server is ready to start.";
        }
    }
}

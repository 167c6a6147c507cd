/*
 * Writes a crash bundle for an exception into a per-user local application data folder. The bundle
 * holds crash details, system information, recent logs and a checksum list. A single support
 * reference is generated per crash and used in the folder and zip names and in both text files.
 * GetSupportReference later reads it back from the zip name for the email draft. Paths, exception
 * text and log contents pass through PrivacyRedactionService.Redact before being written. The
 * checksum step runs after every other file is written so that it covers them.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace ValnoVik.Services;

public static class CrashReportService
{
    /// <summary>
    /// The recipient of the mailto link built by OpenEmailDraft.
    /// </summary>
    public const string ReportEmail = "crash-reports@vendor.example";

    public static string CrashReportsFolder
    {
        get
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixtalio", "ValnoVik", "CrashReports");
            // The folder is created on every read, so callers can write into the returned path
            // straight away.
            Directory.CreateDirectory(root);
            return root;
        }
    }

    public static string CreateCrashReport(Exception exception, string source)
    {
        // The millisecond timestamp plus the random reference keeps report folder names distinct
        // even for crashes close together in time.
        string stamp = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff");
        string reference = CreateSupportReference();
        string folderName = $"crash-report-{stamp}-{reference}";
        string reportFolder = Path.Combine(CrashReportsFolder, folderName);
        Directory.CreateDirectory(reportFolder);

        WriteCrashInfo(reportFolder, exception, source, reference);
        WriteSystemInfo(reportFolder, reference);
        TryCopyRecentLogs(reportFolder);
        WriteChecksums(reportFolder);

        // The zip sits next to the staging folder, and the staging folder is removed afterwards. A
        // failed delete does not stop the zip path from being returned.
        string zipPath = Path.Combine(CrashReportsFolder, folderName + ".zip");
        if (File.Exists(zipPath)) File.Delete(zipPath);
        ZipFile.CreateFromDirectory(reportFolder, zipPath);
        try { Directory.Delete(reportFolder, recursive: true); } catch { }

        return zipPath;
    }

    /// <summary>
    /// Finds the last "-OSM-" in the file name and returns the text from "OSM" onward. For example,
    /// "crash-report-&lt;stamp&gt;-OSM-&lt;date&gt;-A1B2C3" gives "OSM-&lt;date&gt;-A1B2C3". Names
    /// not made by CreateCrashReport give "OSM-UNKNOWN".
    /// </summary>
    public static string GetSupportReference(string crashReportZipPath)
    {
        string name = Path.GetFileNameWithoutExtension(crashReportZipPath);
        int index = name.LastIndexOf("-OSM-", StringComparison.OrdinalIgnoreCase);
        return index >= 0 ? name[(index + 1)..] : "OSM-UNKNOWN";
    }

    public static void OpenEmailDraft(string crashReportZipPath)
    {
        string reference = GetSupportReference(crashReportZipPath);
        string subject = "ValnoVik Crash Report - " + reference;
        // The body asks the user to attach the zip by its path, since a mailto link cannot carry
        // an attachment.
        string body = "Hello Ixtalio,\n\nReference: " + reference + "\n\nElsatia Server Manager crashed and generated a redacted crash report.\n\nPlease attach this file to the email:\n" + crashReportZipPath + "\n\nWhat were you doing when it crashed?\n\n- \n\nThank you.";
        string uri = $"mailto:{ReportEmail}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
        // Shell execution hands the mailto link to the system's default mail handler.
        Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
    }

    public static void OpenReportInExplorer(string crashReportZipPath)
    {
        if (File.Exists(crashReportZipPath))
            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"/select,\"{crashReportZipPath}\"", UseShellExecute = true });
    }

    private static string CreateSupportReference()
    {
        // Three random bytes give six hex characters. The reference has the form "OSM-" plus the
        // UTC date as yyyyMMdd, a hyphen and those characters.
        Span<byte> bytes = stackalloc byte[3];
        RandomNumberGenerator.Fill(bytes);
        return $"OSM-{DateTime.UtcNow:yyyyMMdd}-{Convert.ToHexString(bytes)}";
    }

    private static void WriteCrashInfo(string reportFolder, Exception exception, string source, string reference)
    {
        string crashPath = Path.Combine(reportFolder, "crash.txt");
        var report = new StringBuilder();
        report.AppendLine("ValnoVik Crash Report");
        report.AppendLine("================================");
        report.AppendLine("Reference: " + reference);
        report.AppendLine("Time UTC: " + DateTimeOffset.UtcNow.ToString("O"));
        report.AppendLine("Source: " + source);
        report.AppendLine("App Folder: " + PrivacyRedactionService.Redact(AppContext.BaseDirectory));
        report.AppendLine("Safe Mode: " + SafeModeService.IsActive);
        report.AppendLine();
        report.AppendLine("Exception");
        report.AppendLine("--------------------------------");
        // Exception.ToString includes the message, the stack trace and inner exceptions, and all
        // of it is redacted before being saved.
        report.AppendLine(PrivacyRedactionService.Redact(exception.ToString()));
        File.WriteAllText(crashPath, report.ToString());
    }

    private static void WriteSystemInfo(string reportFolder, string reference)
    {
        string systemPath = Path.Combine(reportFolder, "system-info.txt");
        var info = new StringBuilder();
        info.AppendLine("System Info");
        info.AppendLine("===========");
        info.AppendLine("Reference: " + reference);
        info.AppendLine("Machine Fingerprint: " + CreateMachineFingerprint());
        info.AppendLine("OS Version: " + Environment.OSVersion);
        info.AppendLine(".NET Version: " + Environment.Version);
        info.AppendLine("64-bit OS: " + Environment.Is64BitOperatingSystem);
        info.AppendLine("64-bit Process: " + Environment.Is64BitProcess);
        info.AppendLine("Processor Count: " + Environment.ProcessorCount);
        info.AppendLine("Working Set Bytes: " + Environment.WorkingSet);
        info.AppendLine("Current Directory: " + PrivacyRedactionService.Redact(Environment.CurrentDirectory));
        info.AppendLine("App Base Directory: " + PrivacyRedactionService.Redact(AppContext.BaseDirectory));
        info.AppendLine("Stability State: " + SafeModeService.GetStateSummary());
        File.WriteAllText(systemPath, info.ToString());
    }

    /// <summary>
    /// Hashes the machine name and OS version string with SHA-256 and keeps the first 12 hex
    /// characters. Reports from the same machine and OS version can be linked without the machine
    /// name appearing in them.
    /// </summary>
    private static string CreateMachineFingerprint()
    {
        string raw = Environment.MachineName + "|" + Environment.OSVersion.VersionString;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..12];
    }

    private static void TryCopyRecentLogs(string reportFolder)
    {
        try
        {
            string logOutput = Path.Combine(reportFolder, "logs");
            Directory.CreateDirectory(logOutput);

            // These candidate folders may not exist, and they may point to the same place. A
            // missing one is skipped.
            string[] potentialLogFolders =
            [
                new AppPaths(null).Logs,
                Path.Combine(AppContext.BaseDirectory, "Logs"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixtalio", "ValnoVik", "Logs")
            ];

            foreach (string logFolder in potentialLogFolders)
            {
                if (!Directory.Exists(logFolder)) continue;

                var directory = new DirectoryInfo(logFolder);
                // Takes the 10 most recently written files from each folder, without recursing
                // into subfolders.
                foreach (var file in directory.GetFiles("*.*").OrderByDescending(file => file.LastWriteTimeUtc).Take(10))
                {
                    try
                    {
                        // Files larger than 2 MiB (2,097,152 bytes) are skipped, so every file
                        // read here is loaded whole into memory for redaction.
                        if (file.Length > 2_097_152) continue;
                        string destination = Path.Combine(logOutput, file.Name);
                        string text = File.ReadAllText(file.FullName);
                        File.WriteAllText(destination, PrivacyRedactionService.Redact(text));
                    }
                    catch
                    {
                        // Never let log sanitization prevent the main report from being created.
                    }
                }
            }
        }
        catch
        {
            // Crash reports should always try to save, even if logs are unavailable.
        }
    }

    private static void WriteChecksums(string reportFolder)
    {
        var lines = new List<string>();
        // The checksum file itself is excluded because it is written after the hashes are
        // computed.
        foreach (string path in Directory.EnumerateFiles(reportFolder, "*", SearchOption.AllDirectories).Where(path => !path.EndsWith("SHA256SUMS.txt", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                using var stream = File.OpenRead(path);
                string hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
                string relativePath = Path.GetRelativePath(reportFolder, path).Replace('\\', '/');
                // Each line has a lowercase hex hash, two spaces and a relative path with forward
                // slashes, the layout used by sha256sum check files.
                lines.Add(hash + "  " + relativePath);
            }
            catch
            {
                // Skip files that cannot be read and continue building the crash report.
            }
        }

        File.WriteAllLines(Path.Combine(reportFolder, "SHA256SUMS.txt"), lines);
    }
}

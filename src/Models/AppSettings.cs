/*
 * Holds the application's saved settings with their defaults, and Normalize repairs the values
 * after loading. Blank paths fall back to the same defaults the initializers use, numeric limits
 * are clamped and strings are trimmed. Nested account, license and relay settings are created if
 * null and then normalized. Each secret has two properties: a plain one marked JsonIgnore and a
 * serialized Protected* one, so only the protected form reaches the JSON. Old JSON keys are read
 * through shims whose getters return null, so they are accepted on load but never written back.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ValnoVik.Models
{
    public sealed class AppSettings
    {
        public string SteamCmdPath { get; set; } = string.Empty;
        /// <summary>
        /// Computed when an instance is created; Normalize restores this same value if the loaded
        /// path is blank.
        /// </summary>
        public string DefaultServersPath { get; set; } = GetRecommendedServerRoot();
        public string DefaultBackupPath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "ElsatiaServerBackups");
        public string DefaultExportPath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "ValnoVikExports");

        public bool StartResourceAlertsOnLaunch { get; set; } = true;
        public bool StartScheduledTasksOnLaunch { get; set; } = true;
        public bool ConfirmStartStopActions { get; set; } = true;
        public bool ConfirmDangerousActions { get; set; } = true;

        public int ApiPort { get; set; } = 5179;
        public string ApiBindAddress { get; set; } = "127.0.0.1";
        public string ApiCertificateThumbprint { get; set; } = string.Empty;
        public string ApiAllowedOrigins { get; set; } = string.Empty;
        /// <summary>
        /// The default is 262,144 bytes; Normalize keeps the value between 4 KiB and 4 MiB.
        /// </summary>
        public int ApiMaxRequestBodyBytes { get; set; } = 256 * 1024;
        /// <summary>
        /// Not serialized, so only ProtectedApiToken is written to the settings JSON. Values under
        /// the old "apiToken" key arrive here through LegacyApiToken.
        /// </summary>
        [JsonIgnore] public string ApiToken { get; set; } = string.Empty;
        public string ProtectedApiToken { get; set; } = string.Empty;
        /// <summary>
        /// Not serialized, so it always starts false after a load.
        /// </summary>
        [JsonIgnore] public bool ApiTokenDecryptionFailed { get; set; }

        /// <summary>
        /// Reads the old "apiToken" key and trims any non-blank value into ApiToken. Because the
        /// getter returns null, WhenWritingNull keeps the key out of saved JSON. A blank value
        /// leaves ApiToken unchanged.
        /// </summary>
        [JsonPropertyName("apiToken")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? LegacyApiToken
        {
            get => null;
            set
            {
                if (!string.IsNullOrWhiteSpace(value)) ApiToken = value.Trim();
            }
        }

        public bool ApiEnabled { get; set; }
        public bool ApiUseTls { get; set; }
        public bool ApiAllowInsecureLan { get; set; }
        public bool ApiCorsEnabled { get; set; }
        public bool ApiFileManagerEnabled { get; set; }
        public bool FirstRunSetupComplete { get; set; }
        public bool ControlCenterSettingsMigrated { get; set; }
        public ElsatiaAccountSettings ElsatiaAccount { get; set; } = new();
        public LicenseSettings License { get; set; } = new();
        public CloudRelaySettings CloudRelay { get; set; } = new();

        /// <summary>
        /// Write-only shim for an older boolean key: a value that is present is copied into
        /// ApiEnabled, and the null getter means the key is never written.
        /// </summary>
        [Obsolete("Use ApiEnabled instead.")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? EnableLocalApi
        {
            get => null;
            set
            {
                if (value is not null) ApiEnabled = value.Value;
            }
        }

        public bool BackupRetentionEnabled { get; set; } = true;
        public int BackupRetentionMaxBackupsPerServer { get; set; } = 10;
        public int BackupRetentionMaxAgeDays { get; set; } = 14;
        public string UpdateChannel { get; set; } = "stable";
        public bool OffsiteBackupEnabled { get; set; }
        public string OffsiteBackupFolder { get; set; } = string.Empty;
        public int OffsiteBackupKeepCount { get; set; } = 10;
        public int CrashRestartMaxBackoffSeconds { get; set; } = 600;
        public bool CrashTrayAlertsEnabled { get; set; } = true;

        public bool CurseForgeEnabled { get; set; } = true;
        /// <summary>
        /// Split the same way as the API token: this plain key is not serialized,
        /// ProtectedCurseForgeApiKey is, and LegacyCurseForgeApiKey feeds old "curseForgeApiKey"
        /// values in here.
        /// </summary>
        [JsonIgnore] public string CurseForgeApiKey { get; set; } = string.Empty;
        public string ProtectedCurseForgeApiKey { get; set; } = string.Empty;
        [JsonIgnore] public bool CurseForgeApiKeyDecryptionFailed { get; set; }
        public string CurseForgeDownloadCachePath { get; set; } = string.Empty;

        [JsonPropertyName("curseForgeApiKey")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? LegacyCurseForgeApiKey
        {
            get => null;
            set
            {
                if (!string.IsNullOrWhiteSpace(value)) CurseForgeApiKey = value.Trim();
            }
        }

        public bool BackgroundAgentEnabled { get; set; }
        public bool MinimizeToTray { get; set; } = true;
        public bool CloseToTray { get; set; } = true;
        public bool StartWithWindows { get; set; }

        /// <summary>
        /// Brings the fields into shape in place, without throwing on null strings. Strings that
        /// were null become empty or take a default value.
        /// </summary>
        public void Normalize()
        {
            SteamCmdPath = (SteamCmdPath ?? string.Empty).Trim();
            DefaultServersPath = NormalizePath(DefaultServersPath, GetRecommendedServerRoot());
            DefaultBackupPath = NormalizePath(DefaultBackupPath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElsatiaServerBackups"));
            DefaultExportPath = NormalizePath(DefaultExportPath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ValnoVikExports"));
            // For example, 0 becomes 1 and 70000 becomes 65535.
            ApiPort = Math.Clamp(ApiPort, 1, 65535);
            ApiBindAddress = string.IsNullOrWhiteSpace(ApiBindAddress) ? "127.0.0.1" : ApiBindAddress.Trim();
            // Keeps only hex digits and uppercases them, so a pasted "ab cd:12" becomes "ABCD12";
            // null becomes empty.
            ApiCertificateThumbprint = new((ApiCertificateThumbprint ?? string.Empty).Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());
            ApiAllowedOrigins = (ApiAllowedOrigins ?? string.Empty).Trim();
            // The range is 4,096 to 4,194,304 bytes, so a stored 1,000 becomes 4,096.
            ApiMaxRequestBodyBytes = Math.Clamp(ApiMaxRequestBodyBytes, 4 * 1024, 4 * 1024 * 1024);
            ApiToken = (ApiToken ?? string.Empty).Trim();
            ProtectedApiToken = (ProtectedApiToken ?? string.Empty).Trim();
            BackupRetentionMaxBackupsPerServer = Math.Clamp(BackupRetentionMaxBackupsPerServer, 1, 500);
            BackupRetentionMaxAgeDays = Math.Clamp(BackupRetentionMaxAgeDays, 1, 3650);
            UpdateChannel = ValnoVik.Services.Addons.UpdateChannelPolicy.Normalize(UpdateChannel);
            OffsiteBackupFolder = (OffsiteBackupFolder ?? string.Empty).Trim();
            OffsiteBackupKeepCount = Math.Clamp(OffsiteBackupKeepCount, 1, 500);
            // The lower bound is 30 seconds and the upper bound is one day, 86,400 seconds.
            CrashRestartMaxBackoffSeconds = Math.Clamp(CrashRestartMaxBackoffSeconds, 30, 86_400);
            // Set to true whatever value was loaded, so a saved false does not survive
            // normalization.
            CurseForgeEnabled = true;
            CurseForgeApiKey = (CurseForgeApiKey ?? string.Empty).Trim();
            ProtectedCurseForgeApiKey = (ProtectedCurseForgeApiKey ?? string.Empty).Trim();
            CurseForgeDownloadCachePath = (CurseForgeDownloadCachePath ?? string.Empty).Trim();
            // Nested objects are recreated if the JSON set them to null, then passed through their
            // own Normalize methods.
            ElsatiaAccount ??= new ElsatiaAccountSettings();
            ElsatiaAccount.Normalize();
            License ??= new LicenseSettings();
            License.Normalize();
            CloudRelay ??= new CloudRelaySettings();
            CloudRelay.Normalize();
            // Replaces any loaded base address with a fixed one, so the saved value has no effect
            // after normalization.
            CloudRelay.CloudBaseUrl = "https://api.relay.example";
            // Trim is called directly on these two fields, so this code relies on DeviceId and
            // DeviceToken being non-null after CloudRelay.Normalize.
            CloudRelay.DeviceId = CloudRelay.DeviceId.Trim();
            CloudRelay.DeviceToken = CloudRelay.DeviceToken.Trim();
            // A blank device name falls back to the machine name, and a blank status falls back to
            // "Not connected".
            CloudRelay.DeviceName = string.IsNullOrWhiteSpace(CloudRelay.DeviceName) ? Environment.MachineName : CloudRelay.DeviceName.Trim();
            CloudRelay.LastStatus = string.IsNullOrWhiteSpace(CloudRelay.LastStatus) ? "Not connected" : CloudRelay.LastStatus.Trim();
        }

        /// <summary>
        /// Null or whitespace-only counts as unset and gets the fallback; otherwise only the
        /// surrounding whitespace is removed.
        /// </summary>
        private static string NormalizePath(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// Prefers a folder at the root of the Windows system drive, for example C:\ElsatiaServers.
        /// If that root cannot be found, it uses a folder under LocalApplicationData.
        /// </summary>
        public static string GetRecommendedServerRoot()
        {
            var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // When GetFolderPath returns an empty string, no root is taken and the code goes to
            // the LocalApplicationData fallback.
            var windowsRoot = string.IsNullOrEmpty(windowsFolder) ? null : Path.GetPathRoot(windowsFolder);
            if (!string.IsNullOrWhiteSpace(windowsRoot))
                return Path.Combine(windowsRoot, "ElsatiaServers");

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ValnoVik",
                "GameServers");
        }

        /// <summary>
        /// Turns 32 bytes from the cryptographic random generator into 64 uppercase hex characters.
        /// </summary>
        public static string CreateSecureToken()
        {
            var bytes = RandomNumberGenerator.GetBytes(32);
            return Convert.ToHexString(bytes);
        }
    }
}

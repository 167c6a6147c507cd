/*
 * Certificate helpers for the local LAN API: looking up a machine-store certificate by thumbprint,
 * deriving pin values from it, comparing a presented certificate with the configured thumbprint,
 * and provisioning a new self-signed certificate. Provisioning writes a generated PowerShell
 * script into a fresh temp folder, runs it elevated, and reads back the one-line result file the
 * script writes. The reported thumbprint is then checked through LocalApiSecurityService before it
 * is returned. Expected failures come back as SetupResult values instead of exceptions.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Production transport helpers for the local LAN API. The server provisions a self-signed
/// certificate bound to its LAN address.
/// </summary>
public static class LocalApiCertificateService
{
    /// <summary>Friendly name used to locate (or replace) the managed API certificate.</summary>
    public const string FriendlyName = "ValnoVik Local API";

    /// <summary>
    /// Returns the pin set for the configured thumbprint, or null when the certificate
    /// is missing or cannot be read.
    /// </summary>
    public static CertificatePins? TryGetPins(string thumbprint)
    {
        // The thumbprint is normalized first, and a blank result returns null without opening the
        // store.
        string normalized = LocalApiSecurityService.NormalizeThumbprint(thumbprint);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        try
        {
            using X509Store store = new(StoreName.My, StoreLocation.LocalMachine);
            // OpenExistingOnly keeps the call from creating the store; any failure here, such as
            // denied access, falls to the catch and yields null.
            store.Open(OpenFlags.OpenExistingOnly);
            using X509Certificate2? certificate = store.Certificates
                .Find(X509FindType.FindByThumbprint, normalized, validOnly: false)
                .OfType<X509Certificate2>()
                .FirstOrDefault();
            // The first match, if any, becomes pins; validOnly false lets an expired or untrusted
            // certificate still be found by exact thumbprint.
            return certificate is null ? null : BuildPins(certificate);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Produces the upper-case thumbprint, a SHA-256 hash of the whole encoded certificate as hex,
    /// a SHA-256 hash of the DER-encoded subject public key info as Base64, and the expiry. The
    /// public key info comes from BouncyCastle's conversion of the certificate.
    /// </summary>
    public static CertificatePins BuildPins(X509Certificate2 certificate)
    {
        byte[] certHash = SHA256.HashData(certificate.RawData);
        byte[] spkiHash = SHA256.HashData(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certificate).SubjectPublicKeyInfo.GetDerEncoded());
        return new CertificatePins(
            certificate.Thumbprint.ToUpperInvariant(),
            Convert.ToHexString(certHash),
            Convert.ToBase64String(spkiHash),
            certificate.NotAfter);
    }

    /// <summary>
    /// Returns false for a null certificate or a blank configured thumbprint; otherwise thumbprints
    /// are compared ignoring case, so upper- and lower-case hex forms match.
    /// </summary>
    public static bool MatchesConfiguredCertificate(X509Certificate2? presented, string configuredThumbprint)
    {
        string normalized = LocalApiSecurityService.NormalizeThumbprint(configuredThumbprint);
        return presented is not null
               && !string.IsNullOrWhiteSpace(normalized)
               && string.Equals(presented.Thumbprint, normalized, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates a fresh self-signed certificate bound to the configured LAN address, runs the
    /// deployment script for the current Windows account, and removes prior certificates with the
    /// same friendly name. Requires administrator rights; the setup script runs through the
    /// Windows elevation prompt.
    /// </summary>
    public static async Task<SetupResult> CreateAndBindAsync(AppSettings candidate, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        IPAddress bindAddress = LocalApiSecurityService.ParseAndValidateBindAddress(candidate.ApiBindAddress);
        // Loopback is turned away before any file is written or process started.
        if (IPAddress.IsLoopback(bindAddress))
        {
            return new SetupResult(false, "Choose a private LAN bind address first; loopback does not need HTTPS.", null);
        }

        if (candidate.ApiPort is < 1 or > 65535)
        {
            return new SetupResult(false, "The API port must be between 1 and 65535.", null);
        }

        // The configuration script must sit under Deployment beside the application; without it
        // nothing is written or launched.
        string configurationScript = Path.Combine(AppContext.BaseDirectory, "Deployment", "Configure-LocalApiTls.ps1");
        if (!File.Exists(configurationScript))
        {
            return new SetupResult(false, "Missing deployment script: " + configurationScript, null);
        }

        // A GUID-named folder per call keeps runs apart; it holds the generated script and the
        // result file and is deleted in the finally block.
        string workDirectory = Path.Combine(Path.GetTempPath(), $"elsatia-tls-{Guid.NewGuid():N}");
        Directory.CreateDirectory(workDirectory);
        string scriptPath = Path.Combine(workDirectory, "setup-local-api-tls.ps1");
        string resultPath = Path.Combine(workDirectory, "result.txt");

        try
        {
            // The account name is passed to the configuration script; if WindowsIdentity throws,
            // it is rebuilt as domain and user name from environment values.
            string windowsUser;
            try
            {
                windowsUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            }
            catch
            {
                windowsUser = Environment.UserDomainName + "\\" + Environment.UserName;
            }

            // The generated script is written as UTF-8 with a byte-order mark.
            await File.WriteAllTextAsync(
                scriptPath,
                BuildElevatedScript(bindAddress.ToString(), candidate.ApiPort, configurationScript, windowsUser, resultPath),
                new UTF8Encoding(true),
                cancellationToken).ConfigureAwait(false);

            // The runas verb with shell execute requests elevation. Shell execute rules out
            // redirected output, so the result file is the only channel back from the script.
            ProcessStartInfo startInfo = new()
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            Process? process;
            try
            {
                // A Win32Exception with native code 1223 is reported as the user declining the
                // administrator prompt.
                process = Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                return new SetupResult(false, "Administrator approval was cancelled. HTTPS was not configured.", null);
            }

            if (process is null)
            {
                return new SetupResult(false, "Could not start the elevated setup.", null);
            }

            // Waits up to three minutes, or less if the caller cancels; either way an
            // OperationCanceledException reaches the outer catch and becomes a failed result.
            using (process)
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(TimeSpan.FromMinutes(3));
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }

            // No result file means neither the success nor the failure branch of the script wrote
            // one.
            if (!File.Exists(resultPath))
            {
                return new SetupResult(false, "The elevated setup did not report a result.", null);
            }

            string outcome = (await File.ReadAllTextAsync(resultPath, cancellationToken).ConfigureAwait(false)).Trim();
            // A success line is "OK " followed by the thumbprint, and the three-character prefix
            // is cut before normalizing. The thumbprint is returned even when validation fails, so
            // the caller still sees what was created.
            if (outcome.StartsWith("OK ", StringComparison.Ordinal))
            {
                string thumbprint = LocalApiSecurityService.NormalizeThumbprint(outcome[3..]);
                LocalApiSecurityService.CertificateValidationResult validation =
                    LocalApiSecurityService.ValidateServerCertificate(thumbprint, bindAddress.ToString());
                return validation.IsValid
                    ? new SetupResult(true, $"HTTPS certificate created and bound to {bindAddress}:{candidate.ApiPort}.", thumbprint)
                    : new SetupResult(false, "Certificate created but failed validation: " + validation.Message, thumbprint);
            }

            // Otherwise the line should start with "ERR ". TrimStart strips leading E, R and space
            // characters, so "ERR Access is denied" becomes "Access is denied".
            return new SetupResult(false, "HTTPS setup failed: " + outcome.TrimStart('E', 'R', ' '), null);
        }
        catch (OperationCanceledException)
        {
            return new SetupResult(false, "HTTPS setup timed out or was cancelled.", null);
        }
        finally
        {
            try
            {
                // Cleanup failures are ignored so they cannot replace the setup result.
                Directory.Delete(workDirectory, recursive: true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Every string value enters the script through QuotePowerShell, which wraps it in single
    /// quotes and doubles inner ones, so a'b becomes 'a''b'; the port goes in as a bare integer. In
    /// this verbatim interpolated string, doubled braces and doubled quotes become single literal
    /// ones.
    /// </summary>
    private static string BuildElevatedScript(
        string ip,
        int port,
        string configureScript,
        string windowsUser,
        string resultPath)
    {
        static string QuotePowerShell(string value) => "'" + value.Replace("'", "''") + "'";

        // ErrorActionPreference Stop makes failing cmdlets throw into the catch, which writes
        // "ERR" plus the message and exits with 1. Certificates with the friendly name are listed
        // before the new one is made and removed only after the configuration script returns,
        // skipping the new thumbprint and ignoring removal errors. The new key is non-exportable
        // RSA 2048, valid five years, with the bind IP, localhost and computer name in its
        // extension.
        return $@"$ErrorActionPreference = 'Stop'
$resultPath = {QuotePowerShell(resultPath)}
try {{
    $ip = {QuotePowerShell(ip)}
    $friendly = {QuotePowerShell(FriendlyName)}
    $previous = @(Get-ChildItem Cert:\LocalMachine\My | Where-Object {{ $_.FriendlyName -eq $friendly }})
    $cert = New-SelfSignedCertificate `
        -Subject ""CN=ValnoVik Local API ($ip)"" `
        -FriendlyName $friendly `
        -CertStoreLocation 'Cert:\LocalMachine\My' `
        -KeyExportPolicy NonExportable `
        -KeyAlgorithm RSA -KeyLength 2048 -HashAlgorithm SHA256 `
        -KeyUsage DigitalSignature, KeyEncipherment `
        -NotAfter (Get-Date).AddYears(5) `
        -TextExtension @(""2.5.29.17={{text}}IPAddress=$ip&DNS=localhost&DNS=$env:COMPUTERNAME"", '2.5.29.37={{text}}1.3.6.1.5.5.7.3.1')
    & {QuotePowerShell(configureScript)} -BindAddress $ip -Port {port} -CertificateThumbprint $cert.Thumbprint -WindowsUser {QuotePowerShell(windowsUser)} -ReplaceExisting
    foreach ($old in $previous) {{
        if ($old.Thumbprint -ne $cert.Thumbprint) {{
            try {{ Remove-Item -LiteralPath (""Cert:\LocalMachine\My\"" + $old.Thumbprint) -DeleteKey -ErrorAction Stop }} catch {{ }}
        }}
    }}
    Set-Content -LiteralPath $resultPath -Value (""OK "" + $cert.Thumbprint) -Encoding ASCII
}}
catch {{
    Set-Content -LiteralPath $resultPath -Value (""ERR "" + $_.Exception.Message) -Encoding UTF8
    exit 1
}}";
    }

    /// <summary>
    /// Pin values produced by BuildPins for one certificate.
    /// </summary>
    public sealed record CertificatePins(
        string Thumbprint,
        string CertificateSha256Hex,
        string SpkiSha256Base64,
        DateTime NotAfter);

    /// <summary>
    /// Outcome of CreateAndBindAsync; Thumbprint is set only when the script reported a created
    /// certificate.
    /// </summary>
    public sealed record SetupResult(bool Success, string Message, string? Thumbprint);
}

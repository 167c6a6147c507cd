/*
 * Holds the choices for a game profile test run: paths, bind and public addresses, a startup wait,
 * and a switch for each test stage. Normalize trims the text values, fills blanks with defaults
 * and clamps the wait.
 */
namespace ValnoVik.Models;

public sealed class GameProfileTestOptions
{
    public string SteamCmdPath { get; set; } = string.Empty;
    public string TestRoot { get; set; } = string.Empty;
    public string BindIp { get; set; } = "0.0.0.0";
    public string PublicIp { get; set; } = string.Empty;
    public int StartupWaitSeconds { get; set; } = 45;

    public bool InstallTestCopy { get; set; } = true;
    public bool ValidateSteamFiles { get; set; } = true;
    public bool GenerateConfiguration { get; set; } = true;
    public bool StartServer { get; set; } = true;
    public bool VerifyPorts { get; set; } = true;
    public bool QueryServer { get; set; } = true;
    public bool TestRcon { get; set; } = true;
    public bool AcceptMinecraftEula { get; set; }
    public bool KeepTestFiles { get; set; }

    public void Normalize()
    {
        SteamCmdPath = (SteamCmdPath ?? string.Empty).Trim();
        // A blank TestRoot falls back to LocalApplicationData\ValnoVik\ProfileTests; a given path
        // is made absolute against the current directory.
        TestRoot = string.IsNullOrWhiteSpace(TestRoot)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ValnoVik",
                "ProfileTests")
            : Path.GetFullPath(TestRoot.Trim());
        BindIp = string.IsNullOrWhiteSpace(BindIp)
            ? "0.0.0.0"
            : BindIp.Trim();
        PublicIp = (PublicIp ?? string.Empty).Trim();
        // Keeps the wait between 10 and 300 seconds: 5 becomes 10, 600 becomes 300, and 45 stays
        // 45.
        StartupWaitSeconds = Math.Clamp(StartupWaitSeconds, 10, 300);
    }
}

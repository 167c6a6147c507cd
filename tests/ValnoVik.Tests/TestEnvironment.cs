using System.Runtime.CompilerServices;

namespace ValnoVik.Tests;

/// <summary>
/// Points HOME (and so the app's data folder) at a temp folder of the test run's own, before any
/// test touches AppPaths.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "valnovik-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        // Mono makes the user's DPAPI key on first use; making it here keeps tests that run in
        // parallel from racing to create it.
        System.Security.Cryptography.ProtectedData.Protect(new byte[] { 1 }, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // Making a control would otherwise replace the test's own context (TestThreadContext)
        // with Mono's, which posts to the first thread that ever made a control.
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
    }

    public static string NewFolder(string name)
    {
        var path = Path.Combine(Home, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(path);
        return path;
    }
}

namespace ValnoVik;

/// <summary>
/// What the Windows Forms template's generated ApplicationConfiguration does on net48: visual
/// styles and GDI+ text rendering by default.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

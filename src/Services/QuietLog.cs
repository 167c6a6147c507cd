/*
 * Writes a one-line trace for an exception a caller chose to ignore, tagged with the caller's file
 * name and member; the empty catch keeps the logging itself from throwing.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace ValnoVik.Services;

/// <summary>
/// Best-effort logging for intentionally swallowed exceptions.
/// </summary>
public static class QuietLog
{
    public static void Ignored(Exception ex,
        [CallerMemberName] string member = "",
        [CallerFilePath] string file = "")
    {
        try
        {
            Trace.WriteLine($"[ignored] {Path.GetFileNameWithoutExtension(file)}.{member}: {ex.GetType().Name}: {ex.Message}");
        }
        catch { }
    }
}

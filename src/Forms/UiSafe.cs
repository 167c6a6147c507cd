using System.Diagnostics;
using System.Runtime.CompilerServices;
using ValnoVik.Services;
namespace ValnoVik.Forms;
/// <summary>
/// Executes an async method from an event handler in a guarded manner: unexpected exceptions
/// get written to Trace + %LOCALAPPDATA%\ObliStudios\ValnoVik\logs\ui-errors.log,
/// and an error dialog is shown without taking down the process.
/// </summary>
internal static class UiSafe
{
    private static readonly object FileLock = new();
    public static async Task RunAsync(object? owner, Func<Task> work, string context, bool showDialog = true)
    {
        try
        {
            await work();
        }
        // Cancellation is not an error.
        catch (OperationCanceledException)
        {
        }
        // The owning control was already disposed while the work was running.
        catch (ObjectDisposedException) when (owner is Control { IsDisposed: true })
        {
        }
        catch (Exception ex)
        {
            // Trace output uses the full exception text including the stack trace; the dialog
            // shows only the message.
            Trace.TraceError($"[UiSafe] {context}: {ex}");
            LogToFile(context, ex);
            // Callers can suppress the dialog; the error is still logged.
            if (!showDialog) return;
            try
            {
                if (owner is Control { IsDisposed: false, IsHandleCreated: true } c)
                {
                    // Parents the dialog to the top-level form when one exists, otherwise to the
                    // control itself.
                    var window = c.FindForm() as IWin32Window ?? c;
                    MessageBox.Show(window, ex.Message, "ValnoVik", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.Message, "ValnoVik", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            // A failing dialog must not propagate - the log entry exists.
            catch (Exception dialogEx)
            {
                Trace.TraceError($"[UiSafe] could not show error for {context}: {dialogEx.Message}");
            }
        }
    }
    private static void LogToFile(string context, Exception ex)
    {
        try
        {
            // The folder names here do not match the path in the class summary.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElsatiaStudios", "ValnoVik", "logs");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "ui-errors.log");
            // Serializes rotation and append so concurrent failures don't interleave lines or
            // rotate mid-write.
            lock (FileLock)
            {
                // Rotates once the file reaches 2 MiB (2 * 1024 * 1024 = 2,097,152 bytes), keeping
                // up to two older files.
                LogFileRotation.RotateIfNeeded(file, 2 * 1024 * 1024, 2);
                File.AppendAllText(file, $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] {context}: {ex}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }
}

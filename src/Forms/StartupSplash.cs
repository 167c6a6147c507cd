using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
namespace ValnoVik.Forms;
/// <summary>
/// Lightweight native splash window running on its own STA thread.
/// Construction waits briefly until the window is shown; disposing closes it.
/// </summary>
internal sealed class StartupSplash : IDisposable
{
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new(false);
    private Form? _form;
    private int _disposed;
    private StartupSplash(string message)
    {
        try
        {
            _thread = new Thread(() => Run(message))
            {
                IsBackground = true,
                Name = "StartupSplash"
            };
            // Windows Forms needs a single-threaded apartment for the message loop.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            // Waits at most two seconds so a slow or failing splash never blocks startup; the
            // timeout result is ignored.
            _ready.Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception ex) when (ex is ThreadStateException or OutOfMemoryException or InvalidOperationException)
        {
        }
    }
    public static StartupSplash Show(string message) => new(message);
    private void Run(string message)
    {
        try
        {
            var f = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.CenterScreen,
                ShowInTaskbar = false,
                TopMost = true,
                Size = new System.Drawing.Size(420, 110),
                BackColor = System.Drawing.Color.FromArgb(24, 26, 32)
            };
            f.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "ValnoVik\r\n\r\n" + message,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Segoe UI", 10f)
            });
            // Releases the constructor only once the window is actually on screen.
            f.Shown += (_, _) =>
            {
                _ready.Set();
                if (Volatile.Read(ref _disposed) != 0 && !f.IsDisposed) f.Close();
            };
            _form = f;
            Application.Run(f);
        }
        // Failures while creating or running the splash window must not bubble up to the process.
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or ExternalException)
        {
        }
        finally
        {
            // Also signals on failure so the constructor's wait never runs the full timeout after
            // an exception.
            _ready.Set();
        }
    }
    public void Dispose()
    {
        // Only the first call proceeds; later or concurrent calls return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try
        {
            // Closing must run on the splash thread, so it is marshalled with BeginInvoke; a form
            // with no handle yet is not closed here but closes itself once shown.
            if (_form is { IsDisposed: false, IsHandleCreated: true } f)
                f.BeginInvoke(new Action(f.Close));
        }
        catch (InvalidOperationException) { }
        _ready.Dispose();
    }
}

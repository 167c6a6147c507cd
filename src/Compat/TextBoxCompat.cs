// TextBox.PlaceholderText (.NET Core 3.0+), which net48 lacks: set by AddServerForm and
// ServerSetupWizardForm. On Windows the text becomes the box's cue banner; Mono's TextBox has no
// cue banner, so there the text is only kept.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    internal static class TextBoxCompat
    {
        private const int EmSetCueBanner = 0x1501;
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var text) ? text : string.Empty;
                set
                {
                    Placeholders.Remove(box);
                    Placeholders.Add(box, value ?? string.Empty);
                    if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                    if (box.IsHandleCreated) SetCueBanner(box);
                    else box.HandleCreated += (_, _) => SetCueBanner(box);
                }
            }
        }

        private static void SetCueBanner(TextBox box) =>
            SendMessage(box.Handle, EmSetCueBanner, IntPtr.Zero, box.PlaceholderText);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
    }
}

// FolderBrowserDialog.UseDescriptionForTitle (.NET Core 3.0+), which net48 lacks: set by the
// folder pickers of ServerTemplatesForm and FirstRunSetupWizardForm.
namespace System.Windows.Forms
{
    internal static class FolderBrowserDialogCompat
    {
        extension(FolderBrowserDialog dialog)
        {
            /// <summary>
            /// net48's folder dialog has no title of its own to put the description in; it always
            /// shows the description above the tree, so the flag changes nothing.
            /// </summary>
            public bool UseDescriptionForTitle
            {
                get => false;
                set { }
            }
        }
    }
}

// FolderBrowserDialog.UseDescriptionForTitle and InitialDirectory (.NET Core 3.0+ and .NET 5+),
// which net48 lacks: set by the folder pickers of ServerTemplatesForm, FirstRunSetupWizardForm,
// AddServerForm and ServerSetupWizardForm.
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

            /// <summary>net48 opens the dialog at SelectedPath, so the initial folder goes there.</summary>
            public string InitialDirectory
            {
                get => dialog.SelectedPath;
                set => dialog.SelectedPath = value;
            }
        }
    }
}

// Stand-in for the FolderBrowserDialog members newer than net48 (UseDescriptionForTitle,
// InitialDirectory), which Mono's dialog lacks: InitialDirectory opens the dialog there (through
// SelectedPath, when none is chosen yet); Mono's dialog has no title of its own, so
// UseDescriptionForTitle is only kept.
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

public static class FolderBrowserDialogCompat
{
    private sealed class Extra { public bool UseDescriptionForTitle; public string InitialDirectory = ""; }
    private static readonly ConditionalWeakTable<FolderBrowserDialog, Extra> Extras = new();

    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle
        {
            get => Extras.GetOrCreateValue(dialog).UseDescriptionForTitle;
            set => Extras.GetOrCreateValue(dialog).UseDescriptionForTitle = value;
        }

        public string InitialDirectory
        {
            get => Extras.GetOrCreateValue(dialog).InitialDirectory;
            set
            {
                Extras.GetOrCreateValue(dialog).InitialDirectory = value ?? "";
                if (string.IsNullOrEmpty(dialog.SelectedPath) && !string.IsNullOrEmpty(value)) dialog.SelectedPath = value;
            }
        }
    }
}

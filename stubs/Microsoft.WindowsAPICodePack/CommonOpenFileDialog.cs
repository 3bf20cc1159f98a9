// Stand-in for CommonOpenFileDialog of Microsoft.WindowsAPICodePack (the Windows API Code Pack, not
// served as a package): the members the app sets, for the folder picking the app uses it for, handed
// on to WPF's Microsoft.Win32.OpenFolderDialog.
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog
    {
        public string Title { get; set; }
        public bool IsFolderPicker { get; set; }
        public string InitialDirectory { get; set; }
        public string DefaultDirectory { get; set; }
        public bool AddToMostRecentlyUsedList { get; set; }
        public bool AllowNonFileSystemItems { get; set; }
        public bool EnsureFileExists { get; set; }
        public bool EnsurePathExists { get; set; }
        public bool EnsureReadOnly { get; set; }
        public bool EnsureValidNames { get; set; }
        public bool Multiselect { get; set; }
        public bool ShowPlacesList { get; set; }

        /// <summary>
        /// The chosen folder.
        /// </summary>
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            var dialog = new OpenFolderDialog
            {
                Title = Title,
                InitialDirectory = InitialDirectory,
                DefaultDirectory = DefaultDirectory,
                AddToRecent = AddToMostRecentlyUsedList,
                ValidateNames = EnsureValidNames,
                Multiselect = Multiselect
            };

            if (dialog.ShowDialog() != true)
                return CommonFileDialogResult.Cancel;
            FileName = dialog.FolderName;
            return CommonFileDialogResult.Ok;
        }
    }
}

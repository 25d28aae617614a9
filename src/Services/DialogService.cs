/*
 * Shows the Windows file-open, folder-pick and file-save dialogs and returns the chosen path, or
 * null when the user cancels. Paths from the open and save dialogs go through GetUncPath. It
 * rewrites a path on a mapped network drive letter to that drive's share path, read from the
 * current user's registry "Network" key. Folder results are returned as selected. The registry is
 * read again on each conversion, and no state is kept between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

using wellevia.Interfaces;

namespace wellevia.Services
{
    internal class DialogService : IDialogService
    {
        public string BrowseForFile(string filter, string title, string directory)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                DereferenceLinks = false,
                Multiselect = false,
                CheckFileExists = true,
                CheckPathExists = true,
                Filter = filter,
                Title = title,
                InitialDirectory = directory
            };

            var result = dlg.ShowDialog();
            // ShowDialog returns a nullable bool here, so both false and null (cancelled or
            // closed) give a null result.
            return result != true ? null : GetUncPath(dlg.FileName);
        }

        public string BrowseForFolder(string description)
        {
            string path = null;
            var dlg = new FolderBrowserDialog {ShowNewFolderButton = true, Description = description};

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                path = dlg.SelectedPath;
            }

            return path;
        }

        public string SaveFileLocation(string filter, string title, string fileName)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = filter,
                InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
                Title = title,
                FileName = fileName
            };

            var result = dlg.ShowDialog();
            return result != true ? null : GetUncPath(dlg.FileName);
        }

        private static string GetUncPath(string fullPath)
        {
            // A path that already starts with a backslash, such as a UNC path, or that is too
            // short to hold a drive root like "C:" plus a character, is returned unchanged.
            if(fullPath.StartsWith(@"\") || fullPath.Length < 3)
            {
                return fullPath;
            }

            var drives = GetAllMappedNetworkDrives();

            if (!drives.Any())
            {
                return fullPath;
            }

            // Example: for "Z:\docs\a.txt" the root is "Z:"; if the registry maps Z to
            // "\\srv\share", the result is "\\srv\share\docs\a.txt". Unmapped roots such as local
            // drives come back unchanged.
            var root = fullPath.Substring(0, 2).ToUpperInvariant();

            return drives.TryGetValue(root, out var drivePath) ? fullPath.Replace(root, drivePath) : fullPath;
        }

        /// <summary>
        /// Builds a map from a drive name with a colon, such as "Z:", to its RemotePath value.
        /// Subkeys with an empty or missing RemotePath are left out, and the map is empty when the
        /// Network key does not exist.
        /// </summary>
        private static Dictionary<string, string> GetAllMappedNetworkDrives()
        {
            var drives = new Dictionary<string, string>();

            using (var root = Registry.CurrentUser.OpenSubKey("Network"))
            {
                if (root == null)
                {
                    return drives;
                }

                foreach (var driveLetter in root.GetSubKeyNames())
                {
                    using (var driveKey = Registry.CurrentUser.OpenSubKey(@"Network\" + driveLetter))
                    {
                        if (driveKey == null)
                        {
                            return drives;
                        }

                        var driveShare = driveKey.GetValue("RemotePath", string.Empty).ToString();

                        if (!string.IsNullOrEmpty(driveShare))
                        {
                            drives.Add(driveLetter + ":", driveShare);
                        }
                    }
                }
            }

            return drives;
        }
    }
}

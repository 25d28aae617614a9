using System;
using System.IO;
using System.Xml.Serialization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using wellevia.Logging;
using wellevia.Data;
using wellevia.Interfaces;

namespace wellevia.Services
{
    /// <summary>
    /// Manage software updates
    /// </summary>
    class UpdateService : IUpdateService
    {
        #region P/Invoke

        /// <summary>
        /// Authenticode check through the Windows trust API. A return value of 0 means the
        /// signature verified under the chosen policy, and any other value is a failure.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hWnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, WinTrustData data);

        /// <summary>
        /// Managed mirror of WINTRUST_FILE_INFO. It is marshalled field by field in sequence, so
        /// the field order must match the native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            /// <summary>
            /// The native side reads the struct size from cbStruct. It is taken from the type, so
            /// it stays right if fields change.
            /// </summary>
            public int cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Managed mirror of WINTRUST_DATA. It is declared as a class so it is passed by reference,
        /// and its field order must match the native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class WinTrustData
        {
            public int cbStruct = Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice = 2;          // WTD_UI_NONE
            /// <summary>
            /// Left at 0, so no revocation checking is requested.
            /// </summary>
            public int fdwRevocationChecks;
            public int dwUnionChoice = 1;       // WTD_CHOICE_FILE
            public IntPtr pFile;
            /// <summary>
            /// Left at 0 (WTD_STATEACTION_IGNORE), so no state handle is kept that would need a
            /// closing call.
            /// </summary>
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        // WINTRUST_ACTION_GENERIC_VERIFY_V2: the Authenticode policy
        private static readonly Guid _authenticodeAction = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        #endregion

        private readonly ILogger _log;
        private readonly IUtilsService _utilsService;

        internal UpdateService(ILogger log, IUtilsService utilsService)
        {
            _log = log;
            _utilsService = utilsService;
        }

        /// <summary>
        /// Check for a new version in the last startup
        /// </summary>
        public bool NewVersionAvailable { get; set; }

        /// <summary>
        /// Check if a new version is available
        /// </summary>
        public async void CheckNewVersion()
        {
            // Returns to the caller at once. NewVersionAvailable is set at least five seconds
            // later, so anything that reads it earlier sees its previous value.
            await Task.Run(async () =>
            {
                // wait some time in an attempt to get all other stuff ready before going online
                await Task.Delay(5000);
                try
                {
                    // This always asks about the "brun" product, not CurrentProductCode as
                    // CheckForUpdates does.
                    string response = await GetProductUpdateResponse("brun");
                    // check if we got a valid response from the server
                    if (!string.IsNullOrWhiteSpace(response))
                    {
                        NewVersionAvailable = new Version(response).CompareTo(new Version(_utilsService.CurrentVersion)) > 0;
                    }
                }
                catch (Exception e)
                {
                    // Every failure is swallowed here, so the background check never surfaces an
                    // error to the user.
                    _log.Warn("Could not check for updates", e);
                }

                return;
            });
        }

        /// <summary>
        /// Check if a new version is available
        /// </summary>
        public async Task<IEnumerable<Item>> CheckForUpdates()
        {
            // Filled inside the task. It is returned empty when the server sends no success
            // response or no product.
            List<Item> items = new List<Item>();
            await Task.Run(async () =>
            {
                // retrieve the update info from the server
                string response = await GetProductUpdateResponse(_utilsService.CurrentProductCode);
                // Null only on a non-success status. Network and XML errors are not caught here
                // and propagate to the caller.
                if (response != null)
                {
                    Product product = GetProductFromXml(response);
                    if (product != null)
                    {
                        // process each file available on the server
                        foreach (Item item in product.Items)
                        {
                            // store the base product version in each item
                            if (string.IsNullOrWhiteSpace(item.Version))
                            {
                                // Items without their own version inherit the product version,
                                // which the comparisons below rely on.
                                item.Version = product.Version;
                            }

                            // Items with any other extension are still returned, but with no
                            // Source, Destination or description.
                            switch (Path.GetExtension(item.Name))
                            {
                                // The URL is built by plain concatenation, so product.Url and
                                // PathExe must carry their own trailing "/".
                                case ".exe":    // the main executable file
                                    // set the paths where to get and save this file
                                    item.Source = new Uri(product.Url + product.PathExe + item.Name);
                                    item.Destination = Path.Combine(_utilsService.CurrentFolder, item.Name);
                                    // store the item description
                                    item.Description = TranslationService.GetValue("MainExecutableFile");
                                    // compare the text versions, not the file versions to avoid checking too many files
                                    item.IsSelected = new Version(product.Version).CompareTo(new Version(_utilsService.CurrentVersion)) > 0;
                                    // there's a single version for all files
                                    item.LocalVersion = _utilsService.CurrentVersion;
                                    break;
                                case ".ini":    // a language translation file
                                    // set the paths where to get and save this file
                                    item.Source = new Uri(product.Url + product.PathIni + item.Name);
                                    // This goes into the "lang" subfolder, which DownloadUpdates
                                    // creates before writing.
                                    item.Destination = Path.Combine(_utilsService.CurrentFolder, "lang", item.Name);
                                    // store the item description
                                    item.Description = TranslationService.GetValue("TranslationFileFor") + " " + item.Desc;
                                    // look for the local file and set the local version from its first line
                                    if (File.Exists(item.Destination))
                                    {
                                        // get the local file version by parsing the first line read
                                        item.LocalVersion = GetLanguageFileVersion(item.Destination);
                                        // compare with the version given in the item info
                                        item.IsSelected = new Version(item.Version).CompareTo(new Version(item.LocalVersion)) > 0;
                                    }
                                    else
                                    {
                                        // A translated "not installed" text goes into LocalVersion
                                        // for display, and IsSelected is not set.
                                        item.LocalVersion = TranslationService.GetValue("NotInstalled");
                                    }
                                    break;
                                case ".pdf":    // a user manual file
                                    // set the paths where to get and save this file
                                    item.Source = new Uri(product.Url + product.PathPdf + item.Name);
                                    item.Destination = Path.Combine(_utilsService.CurrentFolder, item.Name);
                                    // store the item description
                                    item.Description = TranslationService.GetValue("UserManual");
                                    // look for the local file and set the local version by parsing a URL from the file contents
                                    if (File.Exists(item.Destination))
                                    {
                                        // get the local file version by parsing the urls contained in the pdf
                                        item.LocalVersion = GetUserManualFileVersion(item.Destination);
                                        // compare with the version given in the item info
                                        item.IsSelected = new Version(item.Version).CompareTo(new Version(item.LocalVersion)) > 0;
                                    }
                                    else
                                    {
                                        item.LocalVersion = TranslationService.GetValue("NotInstalled");
                                    }
                                    break;
                                default:
                                    break;
                            }
                            items.Add(item);
                        }
                    }
                }
                return;
            });
            // The await above has completed, so the list is fully populated here.
            return items;
        }

        /// <summary>
        /// Overwrite the selected files with the downloaded ones / extract the main executable
        /// </summary>
        /// <param name="items"></param>
        public async Task<bool> DownloadUpdates(IEnumerable<Item> items)
        {
            // Becomes true only when the executable was actually swapped in.
            bool restartRequired = false;
            // process each file
            await Task.Run(async () =>
            {
                // Items are handled in order. A failed download throws and skips the remaining
                // items, while files already written stay in place.
                foreach (var item in items)
                {
                    // download file
                    byte[] bytes = await _utilsService.HttpClient.GetByteArrayAsync(item.Source);
                    switch (Path.GetExtension(item.Name))
                    {
                        // The executable is written to brunnew.bak, its signature checked, the
                        // running file renamed to brun.bak, then the new file moved into its name.
                        // Windows allows renaming a running executable but not overwriting it, so
                        // the new version runs only after a restart. File.Move throws if brun.bak
                        // already exists.
                        case ".exe":    // the main executable file
                            // add to them new file
                            string newFile = Path.Combine(_utilsService.CurrentFolder, "brunnew.bak");
                            File.WriteAllBytes(newFile, bytes);
                            // replace the program only with a file signed by the publisher of the running one
                            if (!IsSignedBySamePublisher(newFile, _utilsService.CurrentFile))
                            {
                                // The rejected file is removed, restartRequired stays false, and
                                // the remaining items are still processed.
                                File.Delete(newFile);
                                _log.Warn("The downloaded executable is not signed by the publisher of the running one: " + item.Source);
                                break;
                            }
                            // rename the currently running file
                            File.Move(_utilsService.CurrentFile, Path.Combine(_utilsService.CurrentFolder, "brun.bak"));
                            // rename the new file to the executable filename
                            File.Move(newFile, _utilsService.CurrentFile);
                            restartRequired = true;
                            break;
                        case ".ini":    // a language translation file - save it in the "lang" subfolder
                            // CreateDirectory does nothing when the folder already exists.
                            Directory.CreateDirectory(Path.Combine(_utilsService.CurrentFolder, "lang"));
                            File.WriteAllBytes(item.Destination, bytes);
                            break;
                        case ".pdf":    // a user manual file - save it directly in the main folder
                            File.WriteAllBytes(item.Destination, bytes);
                            break;
                    }

                }
            });
            return restartRequired;
        }

        /// <summary>
        /// Sends a POST request to the Update URL
        /// </summary>
        /// <returns>the XML response string</returns>
        private async Task<string> GetProductUpdateResponse(string product)
        {
            // The code is not URL-escaped, so it must contain only characters valid in a form body
            // as they are.
            StringContent content = new StringContent("product=" + product, Encoding.UTF8, "application/x-www-form-urlencoded");
            using (var httpClientResponse = await _utilsService.HttpClient.PostAsync("https://wellevia.example/updates", content))
            {
                // A non-success status yields null, which callers treat as "no update
                // information".
                if (httpClientResponse.IsSuccessStatusCode)
                {
                    return httpClientResponse.Content.ReadAsStringAsync().Result;
                }
            }
            return null;
        }

        /// <summary>
        /// Translate the server response from XML to a Product object
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        private Product GetProductFromXml(string xml)
        {
            // Deserialize throws InvalidOperationException for XML that does not fit Product.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(Product));
            using (TextReader textReader = new StringReader(xml))
            {
                return (Product)xmlSerializer.Deserialize(textReader);
            }
        }

        /// <summary>
        /// Checks the Authenticode signature of the file and that its signer is the signer of the reference file
        /// </summary>
        /// <param name="file"></param>
        /// <param name="reference"></param>
        /// <returns></returns>
        private bool IsSignedBySamePublisher(string file, string reference)
        {
            // WinTrustData holds the file info as a raw pointer, so it is copied to unmanaged
            // memory that must live until WinVerifyTrust returns.
            var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            // fDeleteOld is false because the block is fresh and holds no earlier structure to
            // release.
            Marshal.StructureToPtr(new WinTrustFileInfo { pcwszFilePath = file }, fileInfo, false);
            try
            {
                // Both checks must pass: a trusted signature and equal signer subjects. If either
                // file is unsigned, CreateFromSignedFile throws and the result is false, so an
                // unsigned running build accepts no executable.
                return WinVerifyTrust(IntPtr.Zero, _authenticodeAction, new WinTrustData { pFile = fileInfo }) == 0
                    && X509Certificate.CreateFromSignedFile(file).Subject == X509Certificate.CreateFromSignedFile(reference).Subject;
            }
            catch (Exception e)
            {
                _log.Warn("Could not verify the signature of " + file, e);
                return false;
            }
            finally
            {
                // This frees the marshalled path string inside the block, and must run before the
                // block itself is freed.
                Marshal.DestroyStructure(fileInfo, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(fileInfo);
            }
        }

        /// <summary>
        /// Fallback version that compares lower than any real version, so an unreadable local file
        /// counts as outdated.
        /// </summary>
        private string _noVersion = "0.0.0.0";
        /// <summary>
        /// Gets the language file metadata assuming the version is contained in the first line
        /// </summary>
        /// <remarks>files determined to be old but still in this format should work</remarks>
        /// <param name="file"></param>
        /// <returns></returns>
        private string GetLanguageFileVersion(string file)
        {
            try
            {
                // This takes the first dotted number on the first line, so "; v2.3.1 Spanish"
                // gives "2.3.1". A number without a dot does not match, and an empty file gives
                // null, which falls back.
                using (var sr = new StreamReader(file))
                {
                    // language files have the version in the beginning of the first line
                    Match match = Regex.Match(sr.ReadLine() ?? _noVersion, @"\d+(?:\.\d+)+");
                    return match.Success ? match.Value : _noVersion;
                }
            }
            catch
            {
                // Any read error falls back to the lowest version.
                return _noVersion;
            }
        }

        /// <summary>
        /// Gets the user manual file metadata by searching the file for a version tag
        /// </summary>
        /// <remarks>files determined to be old but still in this format should work</remarks>
        /// <param name="file"></param>
        /// <returns></returns>
        private string GetUserManualFileVersion(string file)
        {
            try
            {
                // The PDF is scanned as text, so the marker is found only where it appears
                // literally in the file bytes.
                using (var sr = new StreamReader(file))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        // updated user manuals should have the meta tag: https://wellevia.example/pdfversion__6.0.0.0__
                        if (line.IndexOf("https://wellevia.example/pdfversion__") >= 0)
                        {
                            Match match = Regex.Match(line ?? _noVersion, @"__\d+(?:\.\d+)+__");
                            return match.Success ? match.Value.Replace("__", string.Empty) : _noVersion;
                        }
                    }
                }
            }
            catch
            {
                return _noVersion;
            }
            // With no marker, the manual is treated as outdated.
            return _noVersion;
        }

    }
}

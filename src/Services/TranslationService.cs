/*
 * Lazily builds a static table of UI strings: English defaults are added first, then values from
 * lang/<LanguageCode>.ini in the application base directory replace them key by key. Setting
 * LanguageCode drops the cached table and calls Translator.Instance.Invalidate, so the next
 * GetValue call rebuilds the table for the new language. Only keys that already have a default can
 * be translated; unknown keys and empty values in the file are ignored. UpdateService in this
 * program reads several of these strings to describe downloadable files.
 */
using System;
using System.IO;
using System.Collections.Generic;
using wellevia.Converters;

namespace wellevia.Services
{
    /// <summary>
    /// Class with static members to get the requested translation
    /// </summary>
    class TranslationService
    {
        /// <summary>
        /// Language code in UI format as a dash-separated string. The first part will be the ISO 639-1 language code, while the second will be the ISO 3166-1 alpha-2 country code. Example: "en-US".
        /// </summary>
        internal static string LanguageCode
        {
            get
            {
                return _languageCode;
            }
            set
            {
                // The setter does no validation; whatever is stored here becomes the file name
                // stem, so "de-DE" leads to lang\de-DE.ini.
                _languageCode = value;
                // Clearing the cache before calling Invalidate means any lookup made after this
                // point rebuilds from the new code instead of returning strings of the previous
                // language.
                _dictionary = null;

                // update the translator with the new language code to make it reload the language.
                Translator.Instance.Invalidate();
            }
        }

        /// <summary>
        /// Language code in UI format as a dash-separated string. The first part will be the ISO 639-1 language code, while the second will be the ISO 3166-1 alpha-2 country code. Example: "en-US".
        /// </summary>
        private static string _languageCode = "en-US";

        /// <summary>
        /// Cache of key to translated string; null until the first GetValue call and again after
        /// every LanguageCode change.
        /// </summary>
        private static Dictionary<string, string> _dictionary;

        /// <summary>
        /// Get the translated value for a given key.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        internal static string GetValue(string key)
        {
            // The table is built on demand, once per language, by the first lookup after startup
            // or after a language change.
            if (_dictionary == null)
            {
                _dictionary = new Dictionary<string, string>();
                // Defaults go in first for two reasons: they stay in effect for any key the file
                // omits, and they define the only keys the file is allowed to set.
                AddDefaultItems();
                // Example: with BaseDirectory "C:\App\" and code "fr-FR" the path is
                // "C:\App\lang\fr-FR.ini".
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang", _languageCode + ".ini");
                // If the file is absent the English defaults are used without any error.
                if (File.Exists(file))
                {
                    using (var sr = new StreamReader(file))
                    {
                        string line;
                        // The file is read one physical line at a time, so each translated value
                        // must fit on a single line.
                        while ((line = sr.ReadLine()) != null)
                        {
                            // skip empty lines
                            if (string.IsNullOrWhiteSpace(line))
                            {
                                continue;
                            }

                            // skip comment lines
                            if (line[0] == ';')
                            {
                                // Only a ';' in the very first column marks a comment; an indented
                                // ";x=y" reaches the split below, yields the key ";x", and is then
                                // dropped because no such default exists.
                                continue;
                            }
                            // The count of 2 splits at the first '=' only, so "Exit = E_xit=1"
                            // gives key "Exit" and value "E_xit=1"; both parts are trimmed next.
                            string[] aLine = line.Split(new[] { '=' }, 2);
                            // Lines without any '=' produce a single element and are skipped.
                            if (aLine.Length == 2)
                            {
                                string strKey = aLine[0].Trim();
                                string strValue = aLine[1].Trim();
                                // Key matching uses the dictionary's default ordinal,
                                // case-sensitive comparison, so "exit" does not override "Exit";
                                // an entry like "Cancel=" keeps "_Cancel" because empty values are
                                // rejected.
                                if (_dictionary.ContainsKey(strKey) && strValue.Length > 0)
                                {
                                    _dictionary[strKey] = strValue;
                                }
                            }
                        }
                    }
                }
            }

            // An unknown key yields null rather than the key itself, so callers must be ready for
            // a null string.
            return _dictionary.ContainsKey(key) ? _dictionary[key] : null;
        }

        /// <summary>
        /// Add default translated strings.
        /// </summary>
        private static void AddDefaultItems()
        {
            // Add throws on a duplicate key, so every key in this list must be unique; the method
            // is only called right after a fresh dictionary is created.
            _dictionary.Add("LanguageName", "English");
            // These two entries are ordinary keys and can be overridden by the language file like
            // any other.
            _dictionary.Add("LanguageCode", "en-US");

            // Underscores such as in "_Configure" or "E_xit" are part of the stored text; GetValue
            // returns them unchanged to the caller.
            _dictionary.Add("Configure", "_Configure");
            _dictionary.Add("UserManual", "User manual");
            _dictionary.Add("OpenProgramDataFolder", "Open program data folder");
            _dictionary.Add("SwitchTheme", "Switch theme");
            _dictionary.Add("Restart", "_Restart");
            _dictionary.Add("Exit", "E_xit");

            _dictionary.Add("Yes", "_Yes");
            _dictionary.Add("No", "_No");
            _dictionary.Add("OK", "_OK");
            _dictionary.Add("Cancel", "_Cancel");
            _dictionary.Add("Error", "Error");

            _dictionary.Add("Shortcuts", "Shortcuts");
            _dictionary.Add("Search", "Search");
            _dictionary.Add("Clear", "Clear");
            _dictionary.Add("Import", "Import");
            _dictionary.Add("ImportXml", "Import from XML file");
            _dictionary.Add("ImportCfg", "Import from CFG file");
            _dictionary.Add("ImportHtml", "Import bookmarks from HTML file");
            _dictionary.Add("ImportTitle", "Import from file...");
            _dictionary.Add("Export", "Export");
            _dictionary.Add("ExportXml", "Export to XML file");
            _dictionary.Add("ExportHtml", "Export bookmarks to HTML file");
            _dictionary.Add("ExportTitle", "Export to file...");
            _dictionary.Add("Add", "Add");
            _dictionary.Add("Remove", "Remove");
            _dictionary.Add("ChangeIcon", "Change icon");
            _dictionary.Add("ResetIcon", "Reset icon");
            _dictionary.Add("ChangeIconTitle", "Select an image file from the icons subfolder");
            _dictionary.Add("ShowNames", "Show _names");
            _dictionary.Add("BrowseFolder", "Browse f_older");
            _dictionary.Add("BrowseFolderTitle", "Please select a folder");
            _dictionary.Add("BrowseFile", "Browse fi_le");
            _dictionary.Add("BrowseFileTitle", "Please select a file");

            _dictionary.Add("Name", "_Name");
            _dictionary.Add("Path", "_Path");
            _dictionary.Add("Parameters", "Para_meters");
            _dictionary.Add("StartIn", "S_tart in");
            _dictionary.Add("RunAsAdministrator", "Run as _administrator");
            _dictionary.Add("DynamicContent", "_Dynamic content");

            _dictionary.Add("Execute", "Execute");
            _dictionary.Add("ExecuteAll", "Execute all contained");
            _dictionary.Add("NewShortcut", "New shortcut");
            _dictionary.Add("Sort", "Sort");
            _dictionary.Add("Cut", "Cut");
            _dictionary.Add("Copy", "Copy");
            _dictionary.Add("Paste", "Paste");
            _dictionary.Add("SelectAll", "Select all");
            _dictionary.Add("ExpandAll", "Expand all");
            _dictionary.Add("CollapseAll", "Collapse all");
            _dictionary.Add("MoveUp", "Move up");
            _dictionary.Add("MoveDown", "Move down");
            _dictionary.Add("MoveOneLevelUp", "Move one level up");
            _dictionary.Add("MoveOneLevelDown", "Move one level down");
            _dictionary.Add("ReloadIcons", "Reload icons");

            _dictionary.Add("ToolbarPosition", "Toolbar position");
            _dictionary.Add("ToolbarTop", "Top");
            _dictionary.Add("ToolbarLeft", "Left");
            _dictionary.Add("ToolbarHidden", "Hidden");

            _dictionary.Add("Settings", "Settings");
            _dictionary.Add("GeneralSettings", "_General");
            _dictionary.Add("AutoStart", "Auto start at _user logon");
            _dictionary.Add("AutoCheckUpdates", "Automatically chec_k for updates");
            _dictionary.Add("AlwaysOnTop", "Always on _top");
            _dictionary.Add("Language", "Language");
            _dictionary.Add("LogLevel", "Log level");
            _dictionary.Add("LogLevelNone", "None");
            _dictionary.Add("LogLevelErrors", "Errors only");
            _dictionary.Add("LogLevelAll", "All messages");
            _dictionary.Add("UseGpu", "Use _hardware acceleration to render the user interface");

            _dictionary.Add("AppearanceSettings", "_Appearance");
            _dictionary.Add("ShowTrayIcon", "Show _notification tray icon");
            _dictionary.Add("ShowDesktopIcon", "Show _desktop icon");
            _dictionary.Add("AllowMovement", "Allow desktop icon _movement");
            // "Size" and "FileSize" are separate keys because keys must be unique, even though the
            // English text of "FileSize" is "Size".
            _dictionary.Add("Size", "Si_ze");
            _dictionary.Add("Border", "_Border");
            _dictionary.Add("Opacity", "_Opacity");
            _dictionary.Add("AccentColor", "_Accent color");
            _dictionary.Add("ChangeColor", "Change color");
            _dictionary.Add("FontSize", "_Font size");
            _dictionary.Add("IconSize", "_Icon size");
            _dictionary.Add("Red", "_Red");
            _dictionary.Add("Green", "_Green");
            _dictionary.Add("Blue", "_Blue");
            _dictionary.Add("Alpha", "_Alpha");
            _dictionary.Add("HexColor", "_Hex Color");

            _dictionary.Add("ShortcutsSettings", "_Shortcuts");
            _dictionary.Add("AutoSelect", "Auto select a n_ew shortcut");
            _dictionary.Add("ConfirmDeletion", "Confirm shortcut de_letion");
            _dictionary.Add("TextWrapping", "Use text _wrapping");

            _dictionary.Add("ContextMenuSettings", "_Context menu");
            _dictionary.Add("AutoAccessKeys", "Auto assign access _keys");
            _dictionary.Add("DisplayTooltips", "Dis_play context menu tooltips");
            _dictionary.Add("UseDoubleClick", "Double click to open the conte_xt menu");
            _dictionary.Add("UseAccentColor", "Use _accent color in context menu");

            _dictionary.Add("DynamicContentSettings", "_Dynamic content");
            _dictionary.Add("DisplayExtensions", "Displa_y file extensions");
            _dictionary.Add("HiddenFiles", "Include hidden f_iles");
            _dictionary.Add("HiddenFolders", "Include hidden f_olders");
            _dictionary.Add("DynamicContentMaxFolders", "Maximum dynamically loaded subfolde_rs in a folder");
            _dictionary.Add("DynamicContentMaxFiles", "Maximum dynamically loaded _files from a folder");

            _dictionary.Add("GlobalHotkeys", "Global _hotkeys");
            _dictionary.Add("OpenSearchBox", "Open global shortcuts search box");
            _dictionary.Add("OpenOnCursorPosition", "Open shortcuts context menu on mouse cursor position");
            _dictionary.Add("OpenConfigurationWindow", "Open configuration window");
            _dictionary.Add("ToggleAlwaysOnTop", "Toggle always on top");

            _dictionary.Add("Updates", "Updates");
            _dictionary.Add("NewVersionAvailable", "New version available");
            // The message refers to the Updates tab, whose header text comes from the "Updates"
            // key above.
            _dictionary.Add("NewVersionAvailableMessage", "There is a newer version available for download. Please use the Updates tab to get the latest version.");
            _dictionary.Add("CheckForUpdates", "_Check for updates");
            _dictionary.Add("DownloadSelectedFiles", "_Download selected files");
            _dictionary.Add("WhatIsNew", "What's _new in recent versions");
            _dictionary.Add("File", "File");
            _dictionary.Add("FileSize", "Size");
            _dictionary.Add("ServerVersion", "Server version");
            _dictionary.Add("LocalVersion", "Local version");
            _dictionary.Add("Description", "Description");
            _dictionary.Add("NotInstalled", "Not installed");
            // UpdateService uses this value as the description of the downloaded executable.
            _dictionary.Add("MainExecutableFile", "Main executable file");
            // UpdateService appends a space and the item's Desc to this value, so a translation
            // should read naturally as a prefix.
            _dictionary.Add("TranslationFileFor", "Translation file for");

            _dictionary.Add("About", "About");
            _dictionary.Add("AllRightsReserved", "All rights reserved.");
            _dictionary.Add("PublishedBy", "Published by");
            _dictionary.Add("LicensedTo", "This product is licensed to");
            _dictionary.Add("ExpiresOn", "Expires on");
            _dictionary.Add("ApplyLicense", "_Apply license");
            _dictionary.Add("RenewLicense", "_Renew license");
            _dictionary.Add("EnterLicense", "Enter your license data");
            // This long text is one value; in the language file its translation must also stay on
            // one line.
            _dictionary.Add("LicenseNotice", "Development is supported by user donations. If this software is useful to you, please consider becoming a registered user by making a one time donation. Paste here your license data available in My Account area of the website. Thank you for your support.");
            _dictionary.Add("MyAccount", "_My Account");
            _dictionary.Add("DoNotShowAgain", "_Do not show again");
            _dictionary.Add("Confirmation", "Confirmation");
            // Last default entry; a new key must be added in this method before any language file
            // can translate it.
            _dictionary.Add("RemoveShortcutMessage", "Are you sure you want to remove this shortcut?");
        }
    }
}

/*
 * Backs the settings view. Most properties read and write the Settings object inside the data
 * service's AppData and publish an event so the change takes effect at once; these setters do not
 * save, and the change reaches the configuration file with the next save of Data. Hotkeys work in
 * two steps: the properties only hold the typed text, and an Update method unregisters the stored
 * hotkey, registers the new one, stores it and publishes SaveDataEvent. Auto start is kept in the
 * current user's Run registry key rather than in Settings, and the language list is built once
 * from ini files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Microsoft.Win32;
using wellevia.Common;
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;
using wellevia.Services;

namespace wellevia.ViewModels
{
    internal class SettingsViewModel : ObservableObject
    {
        #region Fields

        /// <summary>
        /// Relative to HKEY_CURRENT_USER; a value named AutoStartName here makes Windows start the
        /// program when the user logs on.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private readonly ILogger _log;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        private readonly IHotKeysService _hotKeysService;
        private readonly IUtilsService _utilsService;
        private readonly IRsaService _rsaService;

        private RelayCommand<string> _actionCommand;
        private Dictionary<string, string> _languages;
        private string _hotKeyDesktop;
        private string _hotKeySearch;
        private string _hotKeyConfig;
        private string _hotKeyTopMost;

        #endregion Fields

        #region Constructors

        internal SettingsViewModel(ILogger log, IEventAggregator eventAggregator, IDataService dataService, IHotKeysService hotKeysService, IUtilsService utilsService, IRsaService rsaService)
        {
            _log = log;
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _hotKeysService = hotKeysService;
            _utilsService = utilsService;
            _rsaService = rsaService;

            // The hotkey texts start from the stored settings and are written back only by the
            // Update methods.
            _hotKeyDesktop = Settings.HotKeyDesktop;
            _hotKeySearch = Settings.HotKeySearch;
            _hotKeyConfig = Settings.HotKeyConfig;
            _hotKeyTopMost = Settings.HotKeyTopMost;
        }

        #endregion Constructors

        #region Properties

        public IDataService DataService => _dataService;

        public IEventAggregator EventAggregator => _eventAggregator;

        public IHotKeysService HotKeysService => _hotKeysService;

        /// <summary>
        /// Read through each time, so the Settings of a Data replaced by a later load are picked
        /// up.
        /// </summary>
        private Settings Settings => _dataService.Data.Settings;

        /// <summary>
        /// This is the product name alone, or product and instance joined by a space, so App with
        /// instance work gives "App work" and each instance gets its own Run value.
        /// </summary>
        private string AutoStartName => string.IsNullOrWhiteSpace(_utilsService.CurrentInstance)
            ? _utilsService.CurrentProduct
            : _utilsService.CurrentProduct + " " + _utilsService.CurrentInstance;

        public bool AutoStart
        {
            get
            {
                // OpenSubKey opens the key read-only and returns null when it is missing, which
                // reads as off.
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    return key?.GetValue(AutoStartName) != null;
                }
            }
            set
            {
                try
                {
                    // CreateSubKey opens the key for writing and creates it if needed.
                    using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                    {
                        if (value)
                        {
                            // The program file is quoted so spaces in its path survive, and an
                            // instance adds an argument such as -i=work.
                            var command = "\"" + _utilsService.CurrentFile + "\"";
                            if (!string.IsNullOrWhiteSpace(_utilsService.CurrentInstance))
                            {
                                command += " -i=" + _utilsService.CurrentInstance;
                            }
                            key.SetValue(AutoStartName, command);
                        }
                        else
                        {
                            // false tells DeleteValue not to throw when the value is already
                            // absent.
                            key.DeleteValue(AutoStartName, false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Could not change the auto start setting.", ex);
                }

                // Raised even after a failure, so the view reads the registry again and shows the
                // real state.
                OnPropertyChanged(nameof(AutoStart));
            }
        }

        /// <summary>
        /// Language codes and names: en-US and each lang/*.ini in the program folder.
        /// </summary>
        public Dictionary<string, string> Languages
        {
            get
            {
                // Built on first access only, so ini files added later are not seen by this
                // instance.
                if (_languages == null)
                {
                    _languages = new Dictionary<string, string> { { "en-US", "English" } };
                    var folder = Path.Combine(_utilsService.CurrentFolder, "lang");

                    if (Directory.Exists(folder))
                    {
                        foreach (var file in Directory.EnumerateFiles(folder, "*.ini"))
                        {
                            // Each line is split at its first '=' only, so values may contain '='.
                            // Lines without '=' are skipped, keys are trimmed and compared
                            // case-sensitively, and for a repeated key the first line wins.
                            var values = File.ReadLines(file)
                                .Select(x => x.Split(new[] { '=' }, 2))
                                .Where(x => x.Length == 2)
                                .GroupBy(x => x[0].Trim())
                                .ToDictionary(x => x.Key, x => x.First()[1].Trim());

                            if (values.TryGetValue("LanguageCode", out var code) && values.TryGetValue("LanguageName", out var name))
                            {
                                // A file may redefine en-US, and its entry then replaces the name
                                // English. Files lacking either key are ignored.
                                _languages[code] = name;
                            }
                        }
                    }
                }

                return _languages;
            }
        }

        public string Language
        {
            get => Settings.Language;
            set
            {
                // Stored in Settings and applied to the static TranslationService at once, then a
                // jump list update is requested.
                Settings.Language = value;
                TranslationService.LanguageCode = value;
                _eventAggregator.Publish(new UpdateJumpListEvent());
                OnPropertyChanged(nameof(Language));
            }
        }

        public int LogLevel
        {
            get => Settings.LogLevel;
            set
            {
                Settings.LogLevel = value;
                // The setting is stored as an int and cast to LogLevel for the logger.
                _log.LogLevel = (LogLevel)value;
                OnPropertyChanged(nameof(LogLevel));
            }
        }

        public bool TrayIcon
        {
            get => Settings.TrayIcon;
            set
            {
                Settings.TrayIcon = value;
                if (value)
                {
                    _eventAggregator.Publish(new ShowNotifyIconEvent());
                }
                else
                {
                    _eventAggregator.Publish(new CloseNotifyIconEvent());
                }
                OnPropertyChanged(nameof(TrayIcon));
            }
        }

        public bool UseGpu
        {
            get => Settings.UseGpu;
            set
            {
                Settings.UseGpu = value;
                _eventAggregator.Publish(new SetRenderingModeEvent(value));
                OnPropertyChanged(nameof(UseGpu));
            }
        }

        public bool AlwaysOnTop
        {
            get => Settings.AlwaysOnTop;
            set
            {
                Settings.AlwaysOnTop = value;
                // Only turning this off publishes an event here.
                if (!value)
                {
                    _eventAggregator.Publish(new SendWindowToBackgroundEvent());
                }
                OnPropertyChanged(nameof(AlwaysOnTop));
            }
        }

        public string HotKeyDesktop
        {
            get => _hotKeyDesktop;
            set
            {
                // Only the typed text changes; nothing is registered until UpdateHotKeyDesktop
                // runs.
                _hotKeyDesktop = value;
                OnPropertyChanged(nameof(HotKeyDesktop));
            }
        }

        public string HotKeySearch
        {
            get => _hotKeySearch;
            set
            {
                _hotKeySearch = value;
                OnPropertyChanged(nameof(HotKeySearch));
            }
        }

        public string HotKeyConfig
        {
            get => _hotKeyConfig;
            set
            {
                _hotKeyConfig = value;
                OnPropertyChanged(nameof(HotKeyConfig));
            }
        }

        public string HotKeyTopMost
        {
            get => _hotKeyTopMost;
            set
            {
                _hotKeyTopMost = value;
                OnPropertyChanged(nameof(HotKeyTopMost));
            }
        }

        #endregion Properties

        #region ICommands

        public ICommand ActionCommand => _actionCommand ?? (_actionCommand = new RelayCommand<string>(ExecuteActionCommand));

        #endregion ICommands

        #region Methods

        public void UpdateHotKeyDesktop()
        {
            // The stored value is the one currently registered, so it is what gets unregistered
            // before the new text is registered and stored.
            Settings.HotKeyDesktop = Reregister(Settings.HotKeyDesktop, HotKeyDesktop);
            _eventAggregator.Publish(new SaveDataEvent());
        }

        public void UpdateHotKeySearch()
        {
            Settings.HotKeySearch = Reregister(Settings.HotKeySearch, HotKeySearch);
            _eventAggregator.Publish(new SaveDataEvent());
        }

        public void UpdateHotKeyConfig()
        {
            Settings.HotKeyConfig = Reregister(Settings.HotKeyConfig, HotKeyConfig);
            _eventAggregator.Publish(new SaveDataEvent());
        }

        public void UpdateHotKeyTopMost()
        {
            Settings.HotKeyTopMost = Reregister(Settings.HotKeyTopMost, HotKeyTopMost);
            _eventAggregator.Publish(new SaveDataEvent());
        }

        /// <summary>
        /// Raises the change of every property shown, e.g. after a dialog changed a setting.
        /// </summary>
        public void Refresh()
        {
            // The hotkey getters return the local fields, not Settings, so they keep their typed
            // text.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Unregisters the old hotkey and registers the new one (an empty one is not registered).
        /// </summary>
        private string Reregister(string oldHotKey, string newHotKey)
        {
            // Unregistering first frees the old combination, so entering the same hotkey again
            // registers it anew. The new text is returned as given.
            _hotKeysService.Unregister(oldHotKey);
            _hotKeysService.Register(newHotKey);
            return newHotKey;
        }

        #endregion Methods

        #region CommandActions

        private void ExecuteActionCommand(string parameter)
        {
            // Only ChangeColor is handled; any other parameter does nothing.
            switch (parameter)
            {
                case "ChangeColor":
                    _eventAggregator.Publish(new ModalOpenEvent(new ColorSelectorViewModel(_eventAggregator, _dataService)));
                    break;
            }
        }

        #endregion CommandActions
    }
}

/*
 * Drives the configuration window: a fixed list of four tabs, each mapped on first selection to
 * its own child view model, which becomes the displayed view with a short delayed swap whenever it
 * replaces an earlier one. Modal dialogs are opened and dismissed through aggregator events. On
 * close, the handler refreshes the About or Settings view and, for a selection dialog, runs the
 * chosen import or export through the dialog and data services. Subscriptions are taken in the
 * constructor and their Guid tokens kept for Unsubscribe. Two commands reveal the selected
 * shortcut or the config file in the file explorer, and toggle dark mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using wellevia.Common;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;
using wellevia.Services;

namespace wellevia.ViewModels
{
    internal class ConfigViewModel : ObservableObject, IViewModel
    {
        #region Fields

        private readonly ILogger _log;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        private readonly IDialogService _dialogService;
        private readonly IHotKeysService _hotKeysService;
        private readonly IUtilsService _utilsService;
        private readonly IImageService _imageService;
        private readonly IRsaService _rsaService;
        private readonly IUpdateService _updateService;

        /// <summary>
        /// Built once by the Tabs getter and then reused, so each TabData instance keeps its
        /// IsSelected state for the life of this view model.
        /// </summary>
        private Collection<TabData> _tabs;
        private TabData _selectedTab;
        /// <summary>
        /// Both commands are created on first read of their properties and cached, so bindings
        /// always receive the same instance.
        /// </summary>
        private RelayCommand _openDataFolderCommand;
        private RelayCommand _switchThemeCommand;

        /// <summary>
        /// Each child view model is created the first time its tab is selected and then kept, so
        /// switching back to a tab reuses the same instance and its state.
        /// </summary>
        private ShortcutsViewModel _shortcutsViewModel;
        private SettingsViewModel _settingsViewModel;
        private UpdatesViewModel _updatesViewModel;
        private AboutViewModel _aboutViewModel;

        /// <summary>
        /// Stays null until the first tab is selected; the CurrentView setter uses that null to
        /// decide between an immediate swap and a delayed one.
        /// </summary>
        private object _currentView;
        private bool _isModalDisplayed;
        private object _modal;
        /// <summary>
        /// True only during the 200 ms wait in the CurrentView setter, between the request to
        /// change views and the actual swap.
        /// </summary>
        private bool _contentTransition;

        /// <summary>
        /// One token per Subscribe call in the constructor, in the same order, consumed by
        /// Unsubscribe.
        /// </summary>
        private readonly List<Guid> _subscribers = new List<Guid>();
        /// <summary>
        /// Full path built from the system Windows folder, for example C:\Windows\explorer.exe;
        /// used as the executable of the shortcuts published by the open-folder command.
        /// </summary>
        private readonly string _explorerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");

        #endregion Fields

        #region Constructors

        internal ConfigViewModel(ILogger log, IEventAggregator eventAggregator, IDataService dataService, IDialogService dialogService, IHotKeysService hotKeysService, IUtilsService utilsService, IImageService imageService, IRsaService rsaService, IUpdateService updateService)
        {
            _log = log;

            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _dialogService = dialogService;
            _hotKeysService = hotKeysService;
            _utilsService = utilsService;
            _imageService = imageService;
            _rsaService = rsaService;
            _updateService = updateService;

            // Subscriptions are made before the update check below, so the ModalOpenEvent
            // published there can reach this instance's own OnModalOpenEvent.
            _subscribers.Add(_eventAggregator.Subscribe<TabChangedEvent>(OnTabChangedEvent));
            _subscribers.Add(_eventAggregator.Subscribe<ModalOpenEvent>(OnModalOpenEvent));
            _subscribers.Add(_eventAggregator.Subscribe<ModalCloseEvent>(OnModalCloseEvent));
            _subscribers.Add(_eventAggregator.Subscribe<UpdateNotifyIconEvent>(OnUpdateNotifyIconEvent));

            // The flag is cleared before the message is published, so the new-version message is
            // shown once and not again for later instances unless the update service sets the flag
            // again. Nothing is shown when update checks are turned off in settings.
            if (_dataService.Data.Settings.CheckUpdates && _updateService.NewVersionAvailable)
            {
                _updateService.NewVersionAvailable = false;
                _eventAggregator.Publish(new ModalOpenEvent(new MessageViewModel(_eventAggregator, TranslationService.GetValue("NewVersionAvailable"), TranslationService.GetValue("NewVersionAvailableMessage"))));
            }
        }

        #endregion Constructors

        #region Destructors

        ~ConfigViewModel()
        {
        }

        #endregion Destructors

        #region Properties

        public IDataService DataService
        {
            get
            {
                return _dataService;
            }
        }

        /// <summary>
        /// The Shortcuts tab starts with IsSelected true. The anchor strings are passed to TabData
        /// as they stand.
        /// </summary>
        public Collection<TabData> Tabs => _tabs ?? (_tabs = new Collection<TabData>
        {
            new TabData (TabType.Shortcuts, "#page=8")
            {
                IsSelected = true
            },
            new TabData (TabType.Settings, "#page=15"),
            new TabData (TabType.Updates, "#page=21"),
            new TabData (TabType.About, "#page=22")
        });

        public TabData SelectedTab
        {
            get
            {
                return _selectedTab;
            }
            // Raises the change first, then points CurrentView at the child view model for the
            // tab's type, creating it on first use. The value must not be null, because its Type
            // is read, and a type outside the four cases leaves CurrentView unchanged.
            set
            {
                _selectedTab = value;
                OnPropertyChanged("SelectedTab");

                switch (_selectedTab.Type)
                {
                    case TabType.Shortcuts:
                        if (_shortcutsViewModel == null)
                        {
                            _shortcutsViewModel = new ShortcutsViewModel(_eventAggregator, _dataService, _dialogService, _imageService);
                        }

                        CurrentView = _shortcutsViewModel;
                        break;

                    case TabType.Settings:
                        if (_settingsViewModel == null)
                        {
                            _settingsViewModel = new SettingsViewModel(_log, _eventAggregator, _dataService, _hotKeysService, _utilsService, _rsaService);
                        }

                        CurrentView = _settingsViewModel;
                        break;

                    case TabType.Updates:
                        if (_updatesViewModel == null)
                        {
                            _updatesViewModel = new UpdatesViewModel(_log, _eventAggregator, _dataService, _utilsService, _updateService);
                        }

                        CurrentView = _updatesViewModel;
                        break;

                    case TabType.About:
                        if (_aboutViewModel == null)
                        {
                            _aboutViewModel = new AboutViewModel(_eventAggregator, _dataService, _hotKeysService, _rsaService, _utilsService);
                        }

                        CurrentView = _aboutViewModel;
                        break;
                }
            }
        }

        public object CurrentView
        {
            get
            {
                return _currentView;
            }
            // The first assignment swaps at once. Later ones set ContentTransition, wait 200 ms
            // and then swap, so during that wait the getter still returns the previous view, which
            // the type checks in OnModalCloseEvent will see.
            set
            {
                if (_currentView == null)
                {
                    _currentView = value;
                    OnPropertyChanged("CurrentView");
                }
                else
                {
                    ContentTransition = true;

                    // TaskScheduler.FromCurrentSynchronizationContext throws when the calling
                    // thread has no synchronization context, so this setter must be called from a
                    // thread that has one, such as the UI thread. The continuation then runs there
                    // as well.
                    Task.Delay(200).ContinueWith(t =>
                    {
                        _currentView = value;
                        OnPropertyChanged("CurrentView");
                        ContentTransition = false;
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }
            }
        }

        public bool ContentTransition
        {
            get
            {
                return _contentTransition;
            }
            set
            {
                _contentTransition = value;
                OnPropertyChanged("ContentTransition");
            }
        }

        public bool IsModalDisplayed
        {
            get
            {
                return _isModalDisplayed;
            }
            set
            {
                _isModalDisplayed = value;
                OnPropertyChanged("IsModalDisplayed");
                // IsNotModalDisplayed has no setter and is computed from this value, so its change
                // has to be raised here too.
                OnPropertyChanged("IsNotModalDisplayed");
            }
        }

        public bool IsNotModalDisplayed
        {
            get
            {
                return !IsModalDisplayed;
            }
        }

        public object Modal
        {
            get
            {
                return _modal;
            }
            set
            {
                _modal = value;
                OnPropertyChanged("Modal");
            }
        }

        /// <summary>
        /// Rebuilt from the current accent color on every read. OnUpdateNotifyIconEvent raises the
        /// change for this property so bindings read it again.
        /// </summary>
        public ImageSource IconSource
        {
            get
            {
                return _imageService.GetWindowIcon(_dataService.Data.Settings.AccentColor);
            }
        }

        #endregion Properties

        #region ICommands

        public ICommand OpenDataFolderCommand => _openDataFolderCommand ?? (_openDataFolderCommand = new RelayCommand(ExecuteOpenDataFolderCommand));

        public ICommand SwitchThemeCommand => _switchThemeCommand ?? (_switchThemeCommand = new RelayCommand(ExecuteSwitchThemeCommand));

        #endregion ICommands

        #region Methods

        /// <summary>
        /// Releases every handler registered in the constructor by its stored token.
        /// </summary>
        public void Unsubscribe()
        {
            foreach (var subscriber in _subscribers)
            {
                _eventAggregator.Unsubscribe(subscriber);
            }
        }

        #endregion Methods

        #region  EventHandlers

        /// <summary>
        /// Only sets IsSelected on the matching TabData and does not assign SelectedTab itself. A
        /// tab type that is not in the list is ignored.
        /// </summary>
        private void OnTabChangedEvent(TabChangedEvent e)
        {
            var item = Tabs.FirstOrDefault(x => x.Type == e.TabType);
            if (item != null)
            {
                item.IsSelected = true;
            }
        }

        private void OnModalOpenEvent(ModalOpenEvent e)
        {
            IsModalDisplayed = true;
            Modal = e.ViewModel;
        }

        /// <summary>
        /// Hides the overlay at once and clears Modal only after a 300 ms delay, so the closing
        /// dialog's content stays bound while the overlay goes away.
        /// </summary>
        private void OnModalCloseEvent(ModalCloseEvent e)
        {
            IsModalDisplayed = false;

            // Refreshes the About or Settings view when it is the one shown, so anything the
            // dialog changed is displayed.
            if (CurrentView is AboutViewModel)
            {
                _aboutViewModel.Refresh();
            }

            if (CurrentView is SettingsViewModel)
            {
                _settingsViewModel.Refresh();
            }

            if (e.ViewModel is SelectionViewModel model)
            {
                switch (model.UserSelectedAction)
                {
                    case SelectionType.ExportXml:
                        // With a selected shortcut named Tools, the suggested file name is "Tools
                        // - " followed by Environment.UserName. Without a selection, the
                        // translated "Shortcuts" text takes the place of the shortcut name.
                        var exportName = model.SelectedShortcut != null ? model.SelectedShortcut.Name + " - " + Environment.UserName : TranslationService.GetValue("Shortcuts") + " - " + Environment.UserName;
                        // A null result is treated as a cancelled dialog, and nothing is exported.
                        var exportLocationXml = _dialogService.SaveFileLocation("XML|*.xml", TranslationService.GetValue("ExportTitle"), exportName);
                        if (exportLocationXml != null)
                        {
                            // ExportData receives only the chosen path and the shortcut. The XML
                            // and HTML cases differ only in the dialog filter and the variable
                            // names.
                            _dataService.ExportData(exportLocationXml, model.SelectedShortcut);
                        }
                        break;

                    case SelectionType.ExportHtml:
                        var exportNameHtml = model.SelectedShortcut != null ? model.SelectedShortcut.Name + " - " + Environment.UserName : TranslationService.GetValue("Shortcuts") + " - " + Environment.UserName;
                        var exportLocationHtml = _dialogService.SaveFileLocation("HTML|*.html", TranslationService.GetValue("ExportTitle"), exportNameHtml);
                        if (exportLocationHtml != null)
                        {
                            _dataService.ExportData(exportLocationHtml, model.SelectedShortcut);
                        }
                        break;

                    case SelectionType.ImportXml:
                        // Browsing starts in the user's Personal (Documents) folder.
                        // ReloadIconsEvent is published only when a file was picked and ImportData
                        // returns true. The CFG and HTML cases below follow the same pattern.
                        var importPathXml = _dialogService.BrowseForFile("XML|*.xml", TranslationService.GetValue("ImportTitle"), Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                        if (importPathXml != null && _dataService.ImportData(importPathXml, model.SelectedShortcut))
                        {
                            _eventAggregator.Publish(new ReloadIconsEvent());
                        }
                        break;

                    case SelectionType.ImportCfg:
                        var importPathCfg = _dialogService.BrowseForFile("CFG|*.cfg", TranslationService.GetValue("ImportTitle"), Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                        if (importPathCfg != null && _dataService.ImportData(importPathCfg, model.SelectedShortcut))
                        {
                            _eventAggregator.Publish(new ReloadIconsEvent());
                        }
                        break;

                    case SelectionType.ImportHtml:
                        var importPathHtml = _dialogService.BrowseForFile("HTML|*.html", TranslationService.GetValue("ImportTitle"), Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                        if (importPathHtml != null && _dataService.ImportData(importPathHtml, model.SelectedShortcut))
                        {
                            _eventAggregator.Publish(new ReloadIconsEvent());
                        }
                        break;
                }
            }

            Task.Delay(300).ContinueWith(x =>
            {
                Modal = null;
            });
        }

        private void OnUpdateNotifyIconEvent(UpdateNotifyIconEvent e)
        {
            OnPropertyChanged("IconSource");
        }

        #endregion EventHandlers

        #region CommandActions

        /// <summary>
        /// Falls through three targets in order. The first applies when the selected shortcut's
        /// Path exists as a file and the Shortcuts view is shown: explorer gets "/select,
        /// \"C:\\Apps\\tool.exe\"" to highlight it. The second highlights the config file in the
        /// same way, and the third executes CurrentFolder itself. File.Exists returns false for a
        /// null path, so a missing view model or selection falls through.
        /// </summary>
        private void ExecuteOpenDataFolderCommand()
        {
            if (File.Exists(_shortcutsViewModel?.SelectedShortcut?.Path) && CurrentView is ShortcutsViewModel)
            {
                _eventAggregator.Publish(new ExecuteShortcutEvent(new Shortcut { Path = _explorerPath, Parameters = "/select, \"" + _shortcutsViewModel.SelectedShortcut.Path + "\"" }));
            }
            else if (File.Exists(_dataService.ConfigFilePath))
            {
                _eventAggregator.Publish(new ExecuteShortcutEvent(new Shortcut { Path = _explorerPath, Parameters = "/select, \"" + _dataService.ConfigFilePath + "\"" }));
            }
            else
            {
                _eventAggregator.Publish(new ExecuteShortcutEvent(new Shortcut { Path = _utilsService.CurrentFolder }));
            }
        }

        private void ExecuteSwitchThemeCommand()
        {
            // The setting is flipped first, so ThemeChanged carries the new value; for example,
            // false becomes true and true is published.
            DataService.Data.Settings.DarkMode = !DataService.Data.Settings.DarkMode;
            _eventAggregator.Publish(new ThemeChanged(DataService.Data.Settings.DarkMode));
        }

        #endregion CommandActions
    }
}

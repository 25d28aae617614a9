/*
 * Routes the desktop menu and global hotkeys to application events. The constructor registers the
 * four hotkey strings held in settings and then listens for presses. Each press is compared
 * against each setting at the moment it happens, and the matching action is published or
 * performed. Menu commands map fixed action names to showing the configuration, restarting or
 * closing. The shortcut command forwards the clicked shortcut for execution.
 */
using System.Windows.Input;
using wellevia.Common;
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;

namespace wellevia.ViewModels
{
    internal class DesktopViewModel : ObservableObject
    {
        #region Fields

        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        private readonly IHotKeysService _hotKeysService;
        private readonly IUtilsService _utilsService;
        private readonly IRsaService _rsaService;
        private RelayCommand<string> _actionCommand;
        private RelayCommand<Shortcut> _shortcutCommand;

        #endregion Fields

        #region Constructors

        internal DesktopViewModel(IEventAggregator eventAggregator, IDataService dataService, IHotKeysService hotKeysService, IUtilsService utilsService, IRsaService rsaService)
        {
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _hotKeysService = hotKeysService;
            _utilsService = utilsService;
            _rsaService = rsaService;

            // Registers the values present in settings at construction, while HotKeyPressed
            // compares against whatever the settings hold when a key is pressed.
            _hotKeysService.Register(_dataService.Data.Settings.HotKeyConfig);
            _hotKeysService.Register(_dataService.Data.Settings.HotKeyDesktop);
            _hotKeysService.Register(_dataService.Data.Settings.HotKeyTopMost);
            _hotKeysService.Register(_dataService.Data.Settings.HotKeySearch);
            _hotKeysService.HotKeyPressed += new System.EventHandler<string>(HotKeysService_HotKeyPressed);
        }

        #endregion Constructors

        #region Properties

        public IDataService DataService
        {
            get
            {
                return _dataService;
            }
        }

        #endregion Properties

        #region ICommands

        public ICommand ActionCommand => _actionCommand ?? (_actionCommand = new RelayCommand<string>(ExecuteActionCommand));

        public ICommand ShortcutCommand => _shortcutCommand ?? (_shortcutCommand = new RelayCommand<Shortcut>(ExecuteShortcutCommand));

        #endregion ICommands

        #region CommandActions

        /// <summary>
        /// Only the three literal names are handled, and any other parameter, including null, does
        /// nothing.
        /// </summary>
        private void ExecuteActionCommand(string parameter)
        {
            switch (parameter)
            {
                case "Configure":
                    _eventAggregator.Publish(new ShowConfigViewEvent());
                    break;

                case "Restart":
                    // The arguments are passed to Restart as they stand.
                    _utilsService.Restart(1, string.Empty);
                    break;

                case "Exit":
                    _eventAggregator.Publish(new CloseDesktopViewEvent());
                    break;
            }
        }

        private void ExecuteShortcutCommand(Shortcut shortcut)
        {
            _eventAggregator.Publish(new ExecuteShortcutEvent(shortcut));
        }

        /// <summary>
        /// The four checks are separate ifs, not else-ifs, so if two settings hold the same string,
        /// for example HotKeyConfig and HotKeySearch, one press publishes both ShowConfigViewEvent
        /// and OpenSearchEvent.
        /// </summary>
        private void HotKeysService_HotKeyPressed(object sender, string e)
        {
            if (e == _dataService.Data.Settings.HotKeyConfig)
            {
                _eventAggregator.Publish(new ShowConfigViewEvent());
            }

            if (e == _dataService.Data.Settings.HotKeyDesktop)
            {
                _eventAggregator.Publish(new OpenContextMenuEvent(false));
            }

            if (e == _dataService.Data.Settings.HotKeyTopMost)
            {
                // Toggles AlwaysOnTop in settings; SendWindowToBackgroundEvent is published only
                // when this press turns it off.
                _dataService.Data.Settings.AlwaysOnTop = !_dataService.Data.Settings.AlwaysOnTop;
                if (!_dataService.Data.Settings.AlwaysOnTop)
                {
                    _eventAggregator.Publish(new SendWindowToBackgroundEvent());
                }
            }

            if (e == _dataService.Data.Settings.HotKeySearch)
            {
                _eventAggregator.Publish(new OpenSearchEvent());
            }
        }

        #endregion CommandActions
    }
}

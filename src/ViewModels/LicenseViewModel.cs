/*
 * Accepts a license key typed or pasted into the dialog. Each LicenseText change checks the text,
 * and once it is at least 512 characters long and the RSA service validates it, the trimmed key is
 * stored, a save is requested and the modal closes without a button press. Ok closes only when
 * already licensed, Cancel always closes, and any other parameter is handed to the utils service
 * to execute.
 */
using System.Windows.Input;
using wellevia.Common;
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;

namespace wellevia.ViewModels
{
    internal class LicenseViewModel : ObservableObject
    {
        #region Fields

        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        private readonly IHotKeysService _hotKeysService;
        private readonly IRsaService _rsaService;
        private readonly IUtilsService _utilsService;
        private string _licenseText;
        private RelayCommand<string> _actionCommand;

        #endregion Fields

        #region Constructors

        internal LicenseViewModel(IEventAggregator eventAggregator, IDataService dataService, IHotKeysService hotKeysService, IRsaService rsaService, IUtilsService utilsService)
        {
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _hotKeysService = hotKeysService;
            _rsaService = rsaService;
            _utilsService = utilsService;
        }

        #endregion Constructors

        #region Properties

        public string LicenseText
        {
            get
            {
                return _licenseText;
            }
            set
            {
                _licenseText = value;
                OnPropertyChanged("LicenseText");

                // The length test runs first, so shorter input never reaches ValidateLicense. The
                // length is counted before trimming: 510 characters plus two trailing spaces pass
                // the test, and the stored key is then 510 characters long.
                if (_licenseText.Length >= 512 && _rsaService.ValidateLicense(_licenseText))
                {
                    _dataService.Data.License = _licenseText.Trim();

                    // The save request is published before the close, and both go out only after
                    // License has been set.
                    _eventAggregator.Publish(new SaveDataEvent());
                    _eventAggregator.Publish(new ModalCloseEvent(this, false));
                }
            }
        }

        #endregion Properties

        #region ICommands

        public ICommand ActionCommand => _actionCommand ?? (_actionCommand = new RelayCommand<string>(ExecuteActionCommand));

        #endregion ICommands

        #region CommandActions

        private void ExecuteActionCommand(string parameter)
        {
            switch (parameter)
            {
                case "Ok":
                    if (_rsaService.IsLicensed)
                    {
                        _eventAggregator.Publish(new ModalCloseEvent(this, false));
                    }

                    break;

                case "Cancel":
                    _eventAggregator.Publish(new ModalCloseEvent(this, false));
                    break;

                default:
                    // Any other parameter string, for example one bound to a link in the dialog,
                    // is passed to Execute as it stands.
                    _utilsService.Execute(parameter);
                    break;
            }
        }

        #endregion CommandActions
    }
}

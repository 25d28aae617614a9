/*
 * Backs an About screen: it shows the running version and license details read from the RSA
 * service, and routes every button through one string-keyed command. The license properties are
 * computed on each read rather than stored, so Refresh only has to raise change notifications
 * after the license changes. The command counts clicks for a hidden action and flips the owner
 * display between user name and email. It also opens a license dialog by publishing a modal-open
 * event with a new LicenseViewModel that shares the same services, and hands any other parameter
 * unchanged to the utils service.
 */
using System;
using System.Windows.Input;
using wellevia.Common;
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;

namespace wellevia.ViewModels
{
    internal class AboutViewModel : ObservableObject
    {
        private readonly IEventAggregator      _eventAggregator;
        private readonly IDataService          _dataService;
        private readonly IHotKeysService       _hotKeysService;
        private readonly IRsaService           _rsaService;
        private readonly IUtilsService         _utilsService;
        private          RelayCommand<string>  _actionCommand;
        /// <summary>
        /// Click counter for the EasterEgg parameter; it goes back to zero each time it reaches 8.
        /// </summary>
        private          int                   _carClickCount;
        /// <summary>
        /// False makes LicenseOwner show the license user name; true makes it show the email.
        /// </summary>
        private          bool                  _toggleOwner;
        private          string                _easterEggUrl = "https://www.youtube.com/results?search_query=Paul+Hardcastle+Loving+You";

        internal AboutViewModel(IEventAggregator eventAggregator,
                              IDataService dataService,
                              IHotKeysService hotKeysService,
                              IRsaService rsaService,
                              IUtilsService utilsService)
        {
            _eventAggregator = eventAggregator;
            _dataService     = dataService;
            _hotKeysService  = hotKeysService;
            _rsaService      = rsaService;
            _utilsService    = utilsService;
        }

        public string Version
        {
            get { return $"Wellevia Run v.{_utilsService.CurrentVersion} .NET 4.8"; }
        }

        public string LicenseOwner
        {
            // When there is no license data, both branches yield null through the null-conditional
            // access.
            get => (!_toggleOwner) ? _rsaService.LicenseData?.UserName : _rsaService.LicenseData?.Email;
        }

        public string LicenseEndDate
        {
            get
            {
                var licenseData = _rsaService.LicenseData;
                // Null when there is no license data; otherwise the end date as a four-digit year,
                // month and day joined by dashes.
                return (licenseData == null ? null : licenseData.EndDate.ToString("yyyy-MM-dd"));
            }
        }

        public bool IsLicensed
        {
            get { return _rsaService.IsLicensed; }
        }

        public bool IsNotifyPeriod
        {
            get
            {
                if (_rsaService.LicenseData == null) return false;

                // TimeSpan.Days truncates, so 7 days 23 hours gives 7 (true) and 8 days 1 hour
                // gives 8 (false); an end date already passed gives a negative count, which is
                // also true.
                return ((_rsaService.LicenseData.EndDate - DateTime.Now).Days <= 7);
            }
        }
        
        public ICommand ActionCommand
        {
            // Created on first read and cached, so bindings always get the same command instance.
            get { return _actionCommand ?? (_actionCommand = new RelayCommand<string>(ExecuteActionCommand)); }
        }

        public void Refresh()
        {
            OnPropertyChanged(nameof(IsLicensed));
            OnPropertyChanged(nameof(IsNotifyPeriod));
            OnPropertyChanged(nameof(LicenseOwner));
            OnPropertyChanged(nameof(LicenseEndDate));
        }

        private void ExecuteActionCommand(string parameter)
        {
            switch (parameter)
            {
                case "EasterEgg":

                    _carClickCount++;
                    // Only every eighth click fires: clicks 1 to 7 just count, the eighth resets
                    // to 0 and executes the stored address, and the next firing needs eight more
                    // clicks.
                    if (_carClickCount == 8)
                    {
                        _carClickCount = 0;
                        _utilsService.Execute(_easterEggUrl);
                    }

                    break;
                case "ToggleOwner":
                    _toggleOwner   = !_toggleOwner;
                    // The flag affects only LicenseOwner, so only that property is re-notified.
                    OnPropertyChanged(nameof(LicenseOwner));
                    break;
                case "SetLicense":
                    // A fresh LicenseViewModel is built on each request and handed to whoever
                    // handles ModalOpenEvent.
                    _eventAggregator.Publish<ModalOpenEvent>(new ModalOpenEvent(new LicenseViewModel(_eventAggregator, _dataService, _hotKeysService, _rsaService, _utilsService)));
                    break;
                default:
                    // Any unrecognised parameter is passed as-is to the utils service.
                    _utilsService.Execute(parameter);
                    break;
            }
        }
    }
}

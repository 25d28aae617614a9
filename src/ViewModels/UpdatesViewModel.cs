/*
 * Keeps the list of update items for the updates view and runs checking and downloading through
 * one command that takes a string parameter. Each operation publishes a busy event before it
 * starts and clears it afterwards, and it logs any exception instead of rethrowing it. A
 * successful download restarts the application with the "-updates" argument. Otherwise the busy
 * state is cleared and the list is checked again. The list is only ever replaced as a whole, which
 * raises the change notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using wellevia.Common;
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;

namespace wellevia.ViewModels
{
    internal class UpdatesViewModel : ObservableObject
    {
        #region Fields

        private readonly ILogger _log;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        private readonly IUtilsService _utilsService;
        private readonly IUpdateService _updateService;

        private RelayCommand<string> _actionCommand;
        /// <summary>
        /// Starts as an empty list, so a download before the first check sends no items.
        /// </summary>
        private List<Item> _items = new List<Item>();

        #endregion Fields

        #region Constructors

        internal UpdatesViewModel(ILogger log, IEventAggregator eventAggregator, IDataService dataService, IUtilsService utilsService, IUpdateService updateService)
        {
            _log = log;
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _utilsService = utilsService;
            _updateService = updateService;
        }

        #endregion Constructors

        #region Properties

        public List<Item> Items
        {
            get
            {
                return _items;
            }
            set
            {
                _items = value;
                // Only assigning a new list raises the notification; changes made inside the
                // current list never pass through this setter.
                OnPropertyChanged(nameof(Items));
            }
        }

        #endregion Properties

        #region ICommands

        /// <summary>
        /// The command is created on first access and the same instance is returned after that.
        /// </summary>
        public ICommand ActionCommand => _actionCommand ?? (_actionCommand = new RelayCommand<string>(ExecuteActionCommand));

        #endregion ICommands

        #region CommandActions

        /// <summary>
        /// Any parameter other than the two handled strings does nothing.
        /// </summary>
        private async void ExecuteActionCommand(string parameter)
        {
            switch (parameter)
            {
                case "CheckForUpdates":
                    await CheckForUpdates();
                    break;

                case "DownloadSelectedFiles":
                    await DownloadSelectedFiles();
                    break;
            }
        }

        private async Task CheckForUpdates()
        {
            _eventAggregator.Publish(new SetBusyStateEvent(true));

            try
            {
                // If the service throws, the error is logged and Items keeps its previous list.
                Items = (await _updateService.CheckForUpdates()).ToList();
            }
            catch (Exception ex)
            {
                _log.Error("Could not check for updates.", ex);
            }

            // This sits after the try/catch, so the busy state is cleared on success and on
            // failure alike.
            _eventAggregator.Publish(new SetBusyStateEvent(false));
        }

        private async Task DownloadSelectedFiles()
        {
            _eventAggregator.Publish(new SetBusyStateEvent(true));

            try
            {
                // Only items with IsSelected set are passed; if none are selected, an empty list
                // is sent.
                if (await _updateService.DownloadUpdates(Items.Where(x => x.IsSelected).ToList()))
                {
                    _utilsService.Restart(1, "-updates");
                    // Returning here skips clearing the busy state and skips the re-check that
                    // follow.
                    return;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Could not download the updates.", ex);
            }

            _eventAggregator.Publish(new SetBusyStateEvent(false));
            // Reached when the service returns false or throws, so the list is reloaded to show
            // the local versions as they now stand.
            await CheckForUpdates();
        }

        #endregion CommandActions
    }
}

/*
 * Backs a yes/no confirmation dialog whose header and message come from the translation service by
 * confirmation type; any type other than RemoveShortcut yields empty text. Either answer publishes
 * a ModalCloseEvent carrying this instance and the result, true for Yes and false for No. A Yes
 * with DoNotShowAgain checked first turns off the ConfirmDeletion setting.
 */
using System.Windows.Input;
using wellevia.Common;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Services;

namespace wellevia.ViewModels
{
    internal class ConfirmationViewModel
    {
        #region Constructors

        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        private readonly ConfirmationType _confirmationType;

        internal ConfirmationViewModel(IEventAggregator eventAggregator, IDataService dataService, ConfirmationType confirmationType)
        {
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _confirmationType = confirmationType;
        }

        #endregion Constructors

        #region Properties

        public string Header
        {
            get
            {
                switch (_confirmationType)
                {
                    case ConfirmationType.RemoveShortcut:
                        return TranslationService.GetValue("Confirmation");

                    default:
                        return string.Empty;
                }
            }
        }

        public string Message
        {
            get
            {
                switch (_confirmationType)
                {
                    case ConfirmationType.RemoveShortcut:
                        return TranslationService.GetValue("RemoveShortcutMessage");

                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Read only when Yes is chosen; a No leaves ConfirmDeletion as it was.
        /// </summary>
        public bool DoNotShowAgain { get; set; }

        #endregion Properties

        #region ICommands

        /// <summary>
        /// A new RelayCommand is returned on each read of YesCommand and NoCommand.
        /// </summary>
        public ICommand YesCommand
        {
            get
            {
                return new RelayCommand(ExecuteYesCommand);
            }
        }

        public ICommand NoCommand
        {
            get
            {
                return new RelayCommand(ExecuteNoCommand);
            }
        }

        #endregion ICommands

        #region CommandActions

        private void ExecuteYesCommand()
        {
            if (DoNotShowAgain)
            {
                // Set before the close event is published, so handlers of that event already see
                // the changed setting.
                _dataService.Data.Settings.ConfirmDeletion = false;
            }

            _eventAggregator.Publish(new ModalCloseEvent(this, true));
        }

        private void ExecuteNoCommand()
        {
            _eventAggregator.Publish(new ModalCloseEvent(this, false));
        }

        #endregion CommandActions
    }
}

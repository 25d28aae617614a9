/*
 * Shows a fixed header and message in a modal, such as the new-version notice raised by
 * ConfigViewModel. Its single OK publishes a ModalCloseEvent for this instance with a false
 * result.
 */
using System.Windows.Input;
using wellevia.Common;
using wellevia.Events;
using wellevia.Interfaces;

namespace wellevia.ViewModels
{
    internal class MessageViewModel
    {
        #region Constructors

        private readonly IEventAggregator _eventAggregator;

        internal MessageViewModel(IEventAggregator eventAggregator, string header, string message)
        {
            _eventAggregator = eventAggregator;

            Header = header;
            Message = message;
        }

        #endregion Constructors

        #region Properties

        public string Header { get; }

        public string Message { get; }

        #endregion Properties

        #region ICommands

        public ICommand OkCommand
        {
            get
            {
                // A new RelayCommand is returned on each read.
                return new RelayCommand(ExecuteOkCommand);
            }
        }

        #endregion ICommands

        #region CommandActions

        private void ExecuteOkCommand()
        {
            _eventAggregator.Publish(new ModalCloseEvent(this, false));
        }

        #endregion CommandActions
    }
}

/*
 * Backs a modal list of choices. The opener supplies a header, the choices and the shortcut they
 * concern, and the single command records the chosen SelectionType, then publishes ModalCloseEvent
 * with this view model so the opener can read UserSelectedAction.
 */
using System.Collections.Generic;
using System.Windows.Input;
using wellevia.Common;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;

namespace wellevia.ViewModels
{
    internal class SelectionViewModel
    {
        #region Fields

        private readonly IEventAggregator _eventAggregator;
        private RelayCommand<SelectionData> _selectCommand;

        #endregion Fields

        #region Constructors

        internal SelectionViewModel(IEventAggregator eventAggregator, string header, IEnumerable<SelectionData> items, Shortcut selectedShortcut)
        {
            _eventAggregator = eventAggregator;

            Header = header;
            Items = items;
            SelectedShortcut = selectedShortcut;
        }

        #endregion Constructors

        #region Properties

        public string Header { get; }

        public IEnumerable<SelectionData> Items { get; }

        public Shortcut SelectedShortcut { get; }

        /// <summary>
        /// Keeps the enum's default value until a choice is made.
        /// </summary>
        public SelectionType UserSelectedAction { get; private set; }

        #endregion Properties

        #region ICommands

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public ICommand SelectCommand => _selectCommand ?? (_selectCommand = new RelayCommand<SelectionData>(ExecuteSelectCommand));

        #endregion ICommands

        #region CommandActions

        private void ExecuteSelectCommand(SelectionData selection)
        {
            // The action is stored before the close event, so handlers of that event already see
            // it.
            UserSelectedAction = selection.SelectionType;
            _eventAggregator.Publish(new ModalCloseEvent(this));
        }

        #endregion CommandActions
    }
}

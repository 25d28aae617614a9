/*
 * Searches the shortcut tree by text. Every SearchText change rescans all shortcuts in the data,
 * collecting those whose name or path contains the text regardless of case. The matches, sorted by
 * name, become the source of a CollectionViewSource, and IsSearchResultsVisible requires both
 * non-empty text and at least one match. Execute either runs the selected shortcut and closes the
 * search, or expands the shortcut's ancestors in the tree and selects it, depending on the mode
 * fixed at construction.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using wellevia.Common;
using wellevia.Data;
using wellevia.Events;
using wellevia.Extensions;
using wellevia.Interfaces;

namespace wellevia.ViewModels
{
    internal class FindViewModel : ObservableObject, IViewModel
    {
        #region Fields

        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        /// <summary>
        /// Fixed at construction and decides only what the Execute action does.
        /// </summary>
        private readonly bool _isExternal;
        /// <summary>
        /// A single view source whose Source is replaced on each search that produces results.
        /// </summary>
        private readonly CollectionViewSource _shortcuts = new CollectionViewSource();

        private string _searchText;
        private Shortcut _selectedShortcut;
        /// <summary>
        /// Written by SearchShortcuts and read only by IsSearchResultsVisible.
        /// </summary>
        private bool _hasResults;
        private ICommand _actionCommand;
        #endregion Fields

        #region Constructors

        internal FindViewModel(IEventAggregator eventAggregator, IDataService dataService, bool isExternal)
        {
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _isExternal = isExternal;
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

        public string SearchText
        {
            get
            {
                return _searchText;
            }
            // The order matters: the search runs before IsSearchResultsVisible is raised, so the
            // notification reflects the new _hasResults.
            set
            {
                _searchText = value;
                OnPropertyChanged("SearchText");

                SearchShortcuts(_dataService.Data.Shortcuts);
                OnPropertyChanged("IsSearchResultsVisible");
            }
        }

        public Shortcut SelectedShortcut
        {
            get
            {
                return _selectedShortcut;
            }
            set
            {
                _selectedShortcut = value;
                OnPropertyChanged("SelectedShortcut");
            }
        }

        public CollectionViewSource Shortcuts
        {
            get
            {
                return _shortcuts;
            }
        }

        public bool IsSearchResultsVisible
        {
            get
            {
                // With null text, the null-conditional Length is null and the comparison is false,
                // so the results are hidden.
                return _searchText?.Length > 0 && _hasResults;
            }
        }

        #endregion Properties

        #region ICommands

        public ICommand ActionCommand => _actionCommand ?? (_actionCommand = new RelayCommand<string>(ExecuteActionCommand));

        #endregion ICommands

        #region Methods

        /// <summary>
        /// No subscriptions are made, so there is nothing to release.
        /// </summary>
        public void Unsubscribe()
        {
        }

        #endregion Methods

        #region CommandActions

        internal void ExecuteActionCommand(string parameter)
        {
            switch (parameter)
            {
                case "Execute":
                    if (SelectedShortcut != null)
                    {
                        if (_isExternal)
                        {
                            _eventAggregator.Publish(new ExecuteShortcutEvent(SelectedShortcut));
                            _eventAggregator.Publish(new CloseSearchEvent());
                        }
                        else
                        {
                            // Recursively go upwards to parents and expand them
                            ExpandParent(SelectedShortcut);

                            //Select the selected shortcut
                            SelectedShortcut.IsSelected = true;
                        }
                    }
                    break;

                case "ClearSearch":
                    // Goes through the property so the search runs again; blank text sets
                    // _hasResults to false, which hides the results while the old Source stays
                    // assigned.
                    SearchText = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// Walks the Parent chain up to the root, expanding each ancestor but not the shortcut
        /// itself. For C inside B inside A, B and A are expanded.
        /// </summary>
        private static void ExpandParent(Shortcut shortcut)
        {
            if (shortcut.Parent != null)
            {
                shortcut.Parent.IsExpanded = true;
                ExpandParent(shortcut.Parent);
            }
        }

        #endregion CommandActions

        #region Misc

        /// <summary>
        /// Depth-first scan that uses an explicit stack instead of recursion; the visiting order
        /// does not matter because the results are sorted afterwards. For a null collection nothing
        /// changes, including _hasResults. Blank text returns early with Source unchanged.
        /// </summary>
        private void SearchShortcuts(IEnumerable<Shortcut> shortcuts)
        {
            if (shortcuts != null)
            {
                if (string.IsNullOrWhiteSpace(_searchText.Trim()))
                {
                    _hasResults = false;
                    return;
                }

                var result = new List<Shortcut>();
                var stack = new Stack<Shortcut>();

                shortcuts.ForEach(stack.Push);

                while (stack.Count > 0)
                {
                    var item = stack.Pop();
                    // A path match counts only when Path and Name are non-blank and Name is not
                    // "-", while a name match always counts. The text is matched without trimming:
                    // "note" finds the name Notepad, but " note" with a leading space does not.
                    if ((!string.IsNullOrWhiteSpace(item.Path) && !string.IsNullOrWhiteSpace(item.Name) && item.Name != "-" && item.Path.IndexOf(_searchText, 0, System.StringComparison.OrdinalIgnoreCase) != -1) || (item.Name.IndexOf(_searchText, 0, System.StringComparison.OrdinalIgnoreCase) != -1))
                    {
                        result.Add(item);
                    }

                    // Children are pushed after their parent is tested, so nested items are
                    // searched at any depth.
                    if (item.Shortcuts != null)
                    {
                        item.Shortcuts.ForEach(stack.Push);
                    }
                }

                // Source receives the lazy OrderBy sequence itself, sorted by Name with the
                // default comparer.
                Shortcuts.Source = result.OrderBy(x => x.Name);
                _hasResults = result.Any();
            }
        }

        #endregion Misc
    }
}

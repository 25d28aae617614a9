/*
 * Turns the view's command strings into actions on the shortcut tree, mostly by publishing events
 * that DataService handles. It also keeps the view's own state: the selected shortcut, a one-item
 * clipboard, and a deletion waiting for confirmation. Deletion with confirmation spans two calls:
 * the command opens a ConfirmationViewModel, and the ModalCloseEvent handler removes the stored
 * shortcut if that same dialog closes with a true result. New items are added beside the selection
 * and pasted items inside it, while some commands change shortcuts or settings directly without
 * publishing a save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using wellevia.Common;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Extensions;
using wellevia.Interfaces;
using wellevia.Services;

namespace wellevia.ViewModels
{
    internal class ShortcutsViewModel : ObservableObject
    {
        #region Fields

        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        private readonly IDialogService _dialogService;
        private readonly IImageService _imageService;

        private RelayCommand<string> _actionCommand;
        private Shortcut _selectedShortcut;
        /// <summary>
        /// Holds either the cut shortcut itself or a detached copy, depending on _isCut.
        /// </summary>
        private Shortcut _clipboard;
        private bool _isCut;
        /// <summary>
        /// The open confirmation and the shortcut it concerns; both are cleared when that dialog
        /// closes.
        /// </summary>
        private ConfirmationViewModel _confirmation;
        private Shortcut _shortcutToRemove;

        #endregion Fields

        #region Constructors

        internal ShortcutsViewModel(IEventAggregator eventAggregator, IDataService dataService, IDialogService dialogService, IImageService imageService)
        {
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _dialogService = dialogService;
            _imageService = imageService;

            FindViewModel = new FindViewModel(eventAggregator, dataService, false);

            // This subscription is what completes a confirmed deletion.
            _eventAggregator.Subscribe<ModalCloseEvent>(OnModalCloseEvent);
        }

        #endregion Constructors

        #region Properties

        public IEventAggregator EventAggregator => _eventAggregator;

        public IDataService DataService => _dataService;

        public FindViewModel FindViewModel { get; }

        public Shortcut SelectedShortcut
        {
            get
            {
                return _selectedShortcut;
            }
            set
            {
                _selectedShortcut = value;
                OnPropertyChanged(nameof(SelectedShortcut));
            }
        }

        #endregion Properties

        #region ICommands

        public ICommand ActionCommand => _actionCommand ?? (_actionCommand = new RelayCommand<string>(ExecuteActionCommand));

        #endregion ICommands

        #region CommandActions

        private void ExecuteActionCommand(string parameter)
        {
            // Read once so every case works on the same selection.
            var selected = SelectedShortcut;
            var settings = _dataService.Data.Settings;

            switch (parameter)
            {
                case "MoveLeft":
                    _eventAggregator.Publish(new ShortcutMoveToEvent(selected, Direction.Left));
                    break;

                case "MoveRight":
                    _eventAggregator.Publish(new ShortcutMoveToEvent(selected, Direction.Right));
                    break;

                case "NewShortcut":
                    // New items become siblings of the selection, appended to its parent's list,
                    // or go to the top level when nothing is selected.
                    Add(new Shortcut { Name = TranslationService.GetValue("NewShortcut") }, selected?.Parent, settings.AutoSelect);
                    break;

                case "NewFolder":
                    Add(new Shortcut { Name = "New folder" }, selected?.Parent, settings.AutoSelect);
                    break;

                case "NewSeparator":
                    Add(new Shortcut { Name = "-" }, selected?.Parent, settings.AutoSelect);
                    break;

                case "Delete":
                    if (selected == null)
                    {
                        break;
                    }
                    if (settings.ConfirmDeletion)
                    {
                        // The removal waits for the dialog, and OnModalCloseEvent carries it out.
                        _shortcutToRemove = selected;
                        _confirmation = new ConfirmationViewModel(_eventAggregator, _dataService, ConfirmationType.RemoveShortcut);
                        _eventAggregator.Publish(new ModalOpenEvent(_confirmation));
                    }
                    else
                    {
                        Remove(selected);
                    }
                    break;

                case "Cut":
                    // Cut only remembers the reference, and the shortcut stays in place until
                    // Paste moves it.
                    _clipboard = selected;
                    _isCut = true;
                    break;

                case "Copy":
                    // Copy snapshots the shortcut now, so later edits to the original's fields do
                    // not reach the paste.
                    _clipboard = selected == null ? null : Copy(selected);
                    _isCut = false;
                    break;

                case "Paste":
                    if (_clipboard == null)
                    {
                        break;
                    }
                    if (_isCut)
                    {
                        // A cut item is moved inside the selection, or to the top level when
                        // nothing is selected, and can be pasted only once.
                        _eventAggregator.Publish(new ShortcutMoveEvent(_clipboard, selected, -1));
                        _clipboard = null;
                    }
                    else
                    {
                        // A copied item is copied again on each paste, so every paste inserts a
                        // distinct object.
                        Add(Copy(_clipboard), selected, false);
                    }
                    break;

                case "Duplicate":
                    if (selected != null)
                    {
                        // The duplicate is appended to the end of the same parent's list, not
                        // placed next to the original.
                        Add(Copy(selected), selected.Parent, settings.AutoSelect);
                    }
                    break;

                case "ExpandAll":
                    SetExpanded(_dataService.Data.Shortcuts, true);
                    break;

                case "CollapseAll":
                    SetExpanded(_dataService.Data.Shortcuts, false);
                    break;

                // Sorts the selection's children, or the top level when nothing is selected, by
                // name ignoring case in the current culture, then asks for a save.
                case "Sort":
                    (selected?.Shortcuts ?? _dataService.Data.Shortcuts).Sort((x, y) => string.Compare(x.Name, y.Name, StringComparison.CurrentCultureIgnoreCase));
                    _eventAggregator.Publish(new SaveDataEvent());
                    break;

                case "Run":
                    _eventAggregator.Publish(new ExecuteShortcutEvent(selected));
                    break;

                case "RunAsAdministrator":
                    if (selected != null)
                    {
                        // The copy carries RunAs, so the stored shortcut is left unchanged.
                        var elevated = Copy(selected);
                        elevated.RunAs = true;
                        _eventAggregator.Publish(new ExecuteShortcutEvent(elevated));
                    }
                    break;

                case "ExecuteAll":
                    // ToList snapshots the children before any of them runs, and with no selection
                    // nothing runs.
                    selected?.Shortcuts.ToList().ForEach(x => _eventAggregator.Publish(new ExecuteShortcutEvent(x)));
                    break;

                case "Import":
                    // The selected shortcut travels with the dialog, and a Cancel choice is
                    // appended after the listed ones.
                    _eventAggregator.Publish(new ModalOpenEvent(new SelectionViewModel(_eventAggregator, TranslationService.GetValue("Import"), Choices(SelectionType.ImportXml, SelectionType.ImportHtml, SelectionType.ImportCfg), selected)));
                    break;

                case "Export":
                    _eventAggregator.Publish(new ModalOpenEvent(new SelectionViewModel(_eventAggregator, TranslationService.GetValue("Export"), Choices(SelectionType.ExportXml, SelectionType.ExportHtml), selected)));
                    break;

                case "ChangeIcon":
                    if (selected != null)
                    {
                        _eventAggregator.Publish(new ModalOpenEvent(new ImageSelectorViewModel(_eventAggregator, _dataService, _imageService, selected)));
                    }
                    break;

                case "ResetIcon":
                    if (selected != null)
                    {
                        // Clearing Icon is followed by a request to load the image again; nothing
                        // is saved here.
                        selected.Icon = string.Empty;
                        _eventAggregator.Publish(new LoadImageEvent(selected));
                    }
                    break;

                case "BrowseFile":
                    // SetPath ignores a null result or a null selection.
                    SetPath(selected, _dialogService.BrowseForFile(string.Empty, TranslationService.GetValue("BrowseFileTitle"), null));
                    break;

                case "BrowseFolder":
                    SetPath(selected, _dialogService.BrowseForFolder(TranslationService.GetValue("BrowseFolderTitle")));
                    break;

                case "ReloadIcons":
                    _eventAggregator.Publish(new ReloadIconsEvent());
                    break;

                case "ToolbarTop":
                    // Only the setting changes here; nothing is published or saved.
                    settings.ToolbarPosition = 2;
                    break;

                case "ToolbarLeft":
                    settings.ToolbarPosition = 1;
                    break;

                case "ToolbarHidden":
                    settings.ToolbarPosition = 0;
                    break;
            }
        }

        private void OnModalCloseEvent(ModalCloseEvent e)
        {
            // Reference equality with the stored dialog makes every other modal's close be
            // ignored.
            if (e.ViewModel != null && e.ViewModel == _confirmation)
            {
                if (e.Result)
                {
                    Remove(_shortcutToRemove);
                }

                // Cleared whatever the result, so a later close cannot remove anything.
                _confirmation = null;
                _shortcutToRemove = null;
            }
        }

        private void Add(Shortcut shortcut, Shortcut parent, bool select)
        {
            // Published first so DataService has inserted the item and set its Parent before it is
            // selected.
            _eventAggregator.Publish(new ShortcutAddEvent(shortcut, parent));

            if (select)
            {
                if (parent != null)
                {
                    // The parent is expanded so the new item's folder is open.
                    parent.IsExpanded = true;
                }
                shortcut.IsSelected = true;
                SelectedShortcut = shortcut;
            }
        }

        private void Remove(Shortcut shortcut)
        {
            _eventAggregator.Publish(new ShortcutRemoveEvent(shortcut));

            // The selection is cleared if it was the removed shortcut, so later commands do not
            // act on it.
            if (SelectedShortcut == shortcut)
            {
                SelectedShortcut = null;
            }
        }

        private void SetPath(Shortcut shortcut, string path)
        {
            if (shortcut != null && path != null)
            {
                shortcut.Path = path;
                _eventAggregator.Publish(new LoadImageEvent(shortcut));
            }
        }

        private static IEnumerable<SelectionData> Choices(params SelectionType[] types)
        {
            // Each choice's label is the translation of its enum name, and ToList fixes the labels
            // when the list is created.
            return types.Select(x => new SelectionData(TranslationService.GetValue(x.ToString()), x))
                        .Concat(new[] { new SelectionData(TranslationService.GetValue("Cancel"), SelectionType.Cancel) { IsCancel = true } })
                        .ToList();
        }

        private static void SetExpanded(IEnumerable<Shortcut> shortcuts, bool isExpanded)
        {
            // Depth-first over the whole subtree.
            foreach (var shortcut in shortcuts)
            {
                shortcut.IsExpanded = isExpanded;
                SetExpanded(shortcut.Shortcuts, isExpanded);
            }
        }

        /// <summary>
        /// Deep copy of a shortcut and everything it contains.
        /// </summary>
        private static Shortcut Copy(Shortcut shortcut)
        {
            var copy = new Shortcut
            {
                Name = shortcut.Name,
                Path = shortcut.Path,
                Parameters = shortcut.Parameters,
                StartIn = shortcut.StartIn,
                Icon = shortcut.Icon,
                RunAs = shortcut.RunAs,
                Dynamic = shortcut.Dynamic,
                Image = shortcut.Image
            };

            foreach (var child in shortcut.Shortcuts)
            {
                var childCopy = Copy(child);
                // Each child copy points to the new parent, while the top copy's Parent stays
                // unset until it is inserted.
                childCopy.Parent = copy;
                copy.Shortcuts.Add(childCopy);
            }

            return copy;
        }

        #endregion CommandActions
    }
}

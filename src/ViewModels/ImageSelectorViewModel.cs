/*
 * Lets the user pick an icon for one shortcut from the image files in the icons folder next to the
 * application. The constructor fills Images once with every top-level .png and .ico file. The
 * selection drives Header and enables OK, which writes the chosen name into the shortcut's Icon,
 * asks for that one shortcut's image to be reloaded without its sub-levels, and closes the modal.
 * Cancel closes without touching the shortcut.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using wellevia.Common;
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;

namespace wellevia.ViewModels
{
    internal class ImageSelectorViewModel : ObservableObject
    {
        #region Fields

        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        private readonly IImageService _imageService;
        /// <summary>
        /// The shortcut being edited; OK changes its Icon in place.
        /// </summary>
        private readonly Shortcut _shortcut;

        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;
        private ImageData _selectedItem;

        #endregion Fields

        #region Constructors

        internal ImageSelectorViewModel(IEventAggregator eventAggregator, IDataService dataService, IImageService imageService, Shortcut shortcut)
        {
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _imageService = imageService;
            _shortcut = shortcut;

            Images = new ObservableCollection<ImageData>();
            LoadIcons();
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

        public ObservableCollection<ImageData> Images { get; set; }

        /// <summary>
        /// Null while nothing is selected, and raised together with SelectedItem because it is
        /// derived from it.
        /// </summary>
        public string Header
        {
            get
            {
                return SelectedItem?.Name;
            }
        }

        public ImageData SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                _selectedItem = value;
                OnPropertyChanged("SelectedItem");
                OnPropertyChanged("Header");
            }
        }

        /// <summary>
        /// Reads and writes the shared settings directly, so the choice is seen by anything else
        /// reading Settings.ShowNames.
        /// </summary>
        public bool ShowNames
        {
            get
            {
                return _dataService.Data.Settings.ShowNames;
            }
            set
            {
                _dataService.Data.Settings.ShowNames = value;
                OnPropertyChanged("ShowNames");
            }
        }

        #endregion Properties

        #region ICommands

        public ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    // The predicate keeps OK disabled until an item is selected; ExecuteOkCommand
                    // depends on that, because it reads SelectedItem.Name without a null check.
                    _okCommand = new RelayCommand(ExecuteOkCommand, () => SelectedItem != null);
                }

                return _okCommand;
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(ExecuteCancelCommand);
                }

                return _cancelCommand;
            }
        }

        #endregion ICommands

        #region CommandActions

        private void ExecuteOkCommand()
        {
            // Icon is set before LoadImageEvent is published, so the reload uses the new value.
            _shortcut.Icon = SelectedItem.Name;
            _eventAggregator.Publish(new LoadImageEvent(_shortcut, loadSubLevels: false));
            _eventAggregator.Publish(new ModalCloseEvent(this, false));
        }

        private void ExecuteCancelCommand()
        {
            _eventAggregator.Publish(new ModalCloseEvent(this, false));
        }

        private void LoadIcons()
        {
            // The folder is "icons" under the application base directory; if it does not exist,
            // Images stays empty.
            var directory = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "icons");
            if (Directory.Exists(directory))
            {
                // Union drops duplicate paths, and the ordering is by full path string across both
                // extensions, so a.ico comes before b.png.
                foreach (var file in Directory.EnumerateFiles(directory, "*.png", SearchOption.TopDirectoryOnly)
                                              .Union(Directory.EnumerateFiles(directory, "*.ico", SearchOption.TopDirectoryOnly)).OrderBy(x => x))
                {
                    Images.Add(new ImageData(file, _imageService.LoadImageFromPath(file)));
                }
            }
        }

        #endregion CommandActions
    }
}

/*
 * Edits an accent color in a modal dialog. The brush is loaded from the stored AccentColor
 * setting, edited either per channel or as hex text, and written back to settings only when OK is
 * chosen. CurrentColor is the single point of change: every channel and hex setter replaces the
 * whole brush through it, so all six bound properties are re-notified together. OK stores the hex,
 * announces the new accent and a notify-icon refresh, then closes the modal. Cancel only closes
 * it, so edits that were never stored are discarded.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Common;
using wellevia.Services;

namespace wellevia.ViewModels
{
    internal class ColorSelectorViewModel : ObservableObject
    {
        private readonly IEventAggregator           _eventAggregator;
        private readonly IDataService               _dataService;
        private          RelayCommand               _okCommand;
        private          RelayCommand               _cancelCommand;
        private          SolidColorBrush            _currentColor;

        internal ColorSelectorViewModel(IEventAggregator eventAggregator, IDataService dataService)
        {
            _eventAggregator = eventAggregator;
            _dataService     = dataService;
            string color     = _dataService.Data.Settings.AccentColor;

            // The translated label is shown with every underscore removed.
            Header           = TranslationService.GetValue("AccentColor").Replace("_", "");
            // Accepts any string BrushConverter understands, such as a color name or #AARRGGBB,
            // and casts the result to SolidColorBrush.
            CurrentColor     = (SolidColorBrush) new BrushConverter().ConvertFromInvariantString(color);

        }

        public string Header { get; set; }

        public ICommand OkCommand
        {
            get { return _okCommand ?? (_okCommand = new RelayCommand(ExecuteOkCommand)); }
        }

        public ICommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new RelayCommand(ExecuteCancelCommand)); }
        }

        public SolidColorBrush CurrentColor
        {
            get { return _currentColor; }

            set
            {
                _currentColor = value;
                // Hex and all four channels derive from this one brush, so each is re-notified on
                // any change.
                OnPropertyChanged(nameof(CurrentColor));
                OnPropertyChanged(nameof(CurrentColorHex));
                OnPropertyChanged(nameof(R));
                OnPropertyChanged(nameof(G));
                OnPropertyChanged(nameof(B));
                OnPropertyChanged(nameof(A));
            }
        }

        public byte R
        {
            get { return CurrentColor.Color.R; }

            // Builds a new brush with only red swapped: from #FF102030, setting R to 0x80 gives
            // #FF802030; assigning it through CurrentColor raises every notification.
            set { CurrentColor = new SolidColorBrush(Color.FromArgb(_currentColor.Color.A, value, CurrentColor.Color.G, CurrentColor.Color.B)); }
        }

        public byte G
        {
            get { return CurrentColor.Color.G; }

            set { CurrentColor = new SolidColorBrush(Color.FromArgb(_currentColor.Color.A, _currentColor.Color.R, value, CurrentColor.Color.B)); }
        }

        public byte B
        {
            get { return CurrentColor.Color.B; }

            set { CurrentColor = new SolidColorBrush(Color.FromArgb(_currentColor.Color.A, _currentColor.Color.R, _currentColor.Color.G, value)); }
        }

        public byte A
        {
            get { return CurrentColor.Color.A; }

            // The same pattern for alpha: the other three channels are kept and only A is
            // replaced.
            set { CurrentColor = new SolidColorBrush(Color.FromArgb(value, _currentColor.Color.R, _currentColor.Color.G, _currentColor.Color.B)); }
        }

        public string CurrentColorHex
        {
            // Color text in #AARRGGBB form, for example #FF102030; this is the exact string OK
            // writes to settings.
            get { return CurrentColor.ToString(); }

            set
            {
                try
                {
                    // Text the converter rejects throws and is swallowed below, so a partly typed
                    // value leaves the current color unchanged until it parses.
                    SolidColorBrush brush = (SolidColorBrush) new BrushConverter().ConvertFromInvariantString(value);
                    if (brush != null)
                    {
                        CurrentColor = brush;
                    }
                }
                catch
                {
                }
            }
        }

        private void ExecuteOkCommand()
        {
            // The setting is written before any event is published, so handlers that read settings
            // already see the new color.
            _dataService.Data.Settings.AccentColor = CurrentColorHex;
            _eventAggregator.Publish<AccentColorChanged>(new AccentColorChanged(CurrentColorHex));
            _eventAggregator.Publish<UpdateNotifyIconEvent>(new UpdateNotifyIconEvent());
            _eventAggregator.Publish<ModalCloseEvent>(new ModalCloseEvent(this, false));
        }

        private void ExecuteCancelCommand()
        {
            // Nothing is written here; edits made to CurrentColor never reach settings.
            _eventAggregator.Publish<ModalCloseEvent>(new ModalCloseEvent(this, false));
        }
    }
}

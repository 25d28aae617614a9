/*
 * A search window that closes on Escape in the search box or when it loses activation, and fades
 * out before it really closes. Ctrl plus the mouse wheel zooms it, and the zoom factor is kept in
 * the shared settings. Dragging with the left button moves the window and announces the move
 * through the event aggregator. Two flags record whether the zoom or the position changed. Only if
 * one did does closing copy the position into the settings and publish a save request.
 */
using wellevia.Events;
using wellevia.Interfaces;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace wellevia.Views
{
    public partial class SearchView : Window
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        /// <summary>
        /// These flags are set by wheel zoom and by dragging, and read once when the fade-out
        /// finishes.
        /// </summary>
        private bool _scaleChanged = false;
        private bool _positionChanged = false;

        internal SearchView(IEventAggregator eventAggregator, IDataService dataService)
        {
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            InitializeComponent();
            SetScale(_dataService.Data.Settings.Scale);

            PreviewKeyDown += new KeyEventHandler(OnPreviewKeyDown);
            Closing += new CancelEventHandler(OnClosing);
            Deactivated += new EventHandler(OnDeactivated);
            PreviewMouseWheel += new MouseWheelEventHandler(OnPreviewMouseWheel);
        }

        ~SearchView()
        {
        }

        void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && FindView.SearchBox.IsFocused)
            {
                Close();
            }
        }

        void OnClosing(object sender, CancelEventArgs e)
        {
            // Unsubscribing first lets the Close() at the end of the fade go through instead of
            // being cancelled again, and stops a deactivation during the fade from calling Close
            // again.
            Closing -= new CancelEventHandler(OnClosing);
            Deactivated -= new EventHandler(OnDeactivated);

            // The first close request is always cancelled, and the real close happens in the
            // animation's Completed handler.
            e.Cancel = true;
            var listFadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.2));
            var windowFadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.2));
            windowFadeOut.Completed += new EventHandler((s, _) =>
            {
                if (_scaleChanged | _positionChanged)
                {
                    if (_dataService.Data.Settings.Search == null)
                    {
                        _dataService.Data.Settings.Search = new Data.Search();
                    }
                    // RestoreBounds gives the normal-state position, rounded here to whole units.
                    // Scale needs no copy because the wheel handler already wrote it into the
                    // settings.
                    _dataService.Data.Settings.Search.Left = Math.Round(RestoreBounds.Left);
                    _dataService.Data.Settings.Search.Top = Math.Round(RestoreBounds.Top);
                    _eventAggregator.Publish(new SaveDataEvent());
                }
                Close();
            });
            this.BeginAnimation(UIElement.OpacityProperty, windowFadeOut);
            FindView.BorderListBox.BeginAnimation(UIElement.OpacityProperty, listFadeOut);
        }

        void OnDeactivated(object sender, EventArgs e)
        {
            Close();
        }

        void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && !FindView.PopupListbox.IsOpen)
            {
                if (e.Delta < 0 && _dataService.Data.Settings.Scale > 1)
                {
                    _scaleChanged = true;
                    // Steps down by 0.1 while the current value is above 1. The check uses the
                    // value before the step.
                    _dataService.Data.Settings.Scale = Math.Round(_dataService.Data.Settings.Scale - 0.1, 2, MidpointRounding.ToEven);
                    SetScale(_dataService.Data.Settings.Scale);
                }
                else if (e.Delta > 0 && _dataService.Data.Settings.Scale < 3)
                {
                    _scaleChanged = true;
                    // Rounding to two places removes binary error: 1.1 + 0.1 gives
                    // 1.2000000000000002, which is stored as 1.2.
                    _dataService.Data.Settings.Scale = Math.Round(_dataService.Data.Settings.Scale + 0.1, 2, MidpointRounding.AwayFromZero);
                    SetScale(_dataService.Data.Settings.Scale);
                }
            }
        }

        void SetScale(double scale)
        {
            // LayoutTransform makes the grid re-measure at the new size, rather than only being
            // drawn scaled.
            FindView.SearchBox.Focus();
            SearchGrid.LayoutTransform = new ScaleTransform(scale, scale);
        }

        void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && !FindView.PopupListbox.IsOpen)
            {
                // DragMove returns only when the button is released, so the event and the flag
                // follow a finished drag.
                DragMove();
                _eventAggregator.Publish(new RepositionWindowEvent(this));
                _positionChanged = true;
            }
        }
    }
}

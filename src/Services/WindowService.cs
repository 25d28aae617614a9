/*
 * Creates and owns the application's desktop, configuration and search windows, building each one
 * on demand when its event arrives and keeping at most one of each. The config and search windows
 * restore their saved position from settings as soon as their native handle exists and are clamped
 * to the virtual screen. Both are dropped on close, so the next event builds a fresh window and
 * view model; the config window also writes its bounds back and requests a save. Other handlers
 * change theme, accent colour and render mode through application-wide resources, push windows
 * behind others, and exit the process.
 */
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;
using wellevia.ViewModels;
using wellevia.Views;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace wellevia.Services
{
    internal class WindowService
    {
        private readonly ILogger _log;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        private readonly IDialogService _dialogService;
        private readonly IHotKeysService _hotKeysService;
        private readonly IUtilsService _utilsService;
        private readonly IImageService _imageService;
        private readonly IUsbService _usbService;
        private readonly IRsaService _rsaService;
        private readonly IUpdateService _updateService;

        /// <summary>
        /// Created once and never reset, unlike the config and search windows.
        /// </summary>
        private Window _desktopView;
        private Window _configView;
        private Window _searchView;

        /// <summary>
        /// Kept so the Closing handler can unsubscribe the view model before the window goes away.
        /// </summary>
        private IViewModel _vmConfig;
        private IViewModel _vmSearch;
        /// <summary>
        /// True when the next display of the search window should fade in; reset whenever that
        /// window closes.
        /// </summary>
        private bool _firstLoad = true;

        /// <summary>
        /// Only stores the services and subscribes the handlers; no window is created until its
        /// event arrives.
        /// </summary>
        internal WindowService(ILogger log,
                              IEventAggregator eventAggregator,
                              IDataService dataService,
                              IDialogService dialogService,
                              IHotKeysService hotKeysService,
                              IUtilsService utilsService,
                              IImageService imageService,
                              IUsbService usbService,
                              IRsaService rsaService,
                              IUpdateService updateService)
        {
            _log = log;
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _dialogService = dialogService;
            _hotKeysService = hotKeysService;
            _utilsService = utilsService;
            _imageService = imageService;
            _usbService = usbService;
            _rsaService = rsaService;
            _updateService = updateService;

            _eventAggregator.Subscribe<ShowDesktopViewEvent>(OnShowDesktopViewEvent);
            _eventAggregator.Subscribe<CloseDesktopViewEvent>(OnCloseDesktopViewEvent);
            _eventAggregator.Subscribe<ShowConfigViewEvent>(OnShowConfigViewEvent);
            _eventAggregator.Subscribe<RepositionWindowEvent>(OnRepositionWindowEvent);
            _eventAggregator.Subscribe<SendWindowToBackgroundEvent>(OnSendWindowToBackgroundEvent);
            _eventAggregator.Subscribe<AccentColorChanged>(OnAccentColorChanged);
            _eventAggregator.Subscribe<ThemeChanged>(OnThemeChanged);
            _eventAggregator.Subscribe<SetRenderingModeEvent>(OnSetRenderingModeEvent);
            _eventAggregator.Subscribe<OpenSearchEvent>(OnOpenSearchEvent);
            _eventAggregator.Subscribe<CloseSearchEvent>(OnCloseSearchEvent);
        }

        /// <summary>
        /// Does nothing if the desktop view already exists, so repeated events neither show nor
        /// activate it again.
        /// </summary>
        private void OnShowDesktopViewEvent(object e)
        {
            if (_desktopView == null)
            {
                var vmDesktop = new DesktopViewModel(_eventAggregator, _dataService, _hotKeysService, _utilsService, _rsaService);
                _desktopView = new DesktopView(_eventAggregator, _dataService) { DataContext = vmDesktop };

                // After the first render the window has its final size, so it is clamped onto the
                // screen and the working set is trimmed.
                _desktopView.ContentRendered += (s, ev) =>
                {
                    RepositionWindow(_desktopView);
                    FlushMemory();
                };

                // Loaded runs after the window has a native handle, which HideWindowFromAltTab
                // needs in order to change its styles.
                _desktopView.Loaded += (s, ev) =>
                {
                    HideWindowFromAltTab(_desktopView);
                };

                _desktopView.Show();
            }
        }

        /// <summary>
        /// Shuts the whole app down: it disposes the USB service, unregisters all hot keys, asks
        /// for the notify icon to be closed, then exits with code 0. Cleanup and the close request
        /// must come first, because no code after Environment.Exit runs.
        /// </summary>
        private void OnCloseDesktopViewEvent(object e)
        {
            _usbService.Dispose();
            _hotKeysService.UnregisterAll();
            _eventAggregator.Publish(new CloseNotifyIconEvent());
            Environment.Exit(0);
        }

        /// <summary>
        /// Creates the config window on the first request, or reuses the open one. In both cases
        /// the window is shown if hidden, brought to the front, restored from minimized and
        /// focused.
        /// </summary>
        private void OnShowConfigViewEvent(object e)
        {
            if (_configView == null)
            {
                _vmConfig = new ConfigViewModel(_log, _eventAggregator, _dataService, _dialogService, _hotKeysService, _utilsService, _imageService, _rsaService, _updateService);
                _configView = new ConfigView(_eventAggregator) { DataContext = _vmConfig };

                // SourceInitialized fires once the native window exists but before it is shown, so
                // the saved geometry is applied before the window first appears. WindowState is
                // stored as an int and cast back. A failure is logged, and the window keeps its
                // default placement.
                _configView.SourceInitialized += (s, _) =>
                {
                    try
                    {
                        var position = _dataService.Data.Settings.Position;

                        if (position != null)
                        {
                            _configView.Left = position.Left;
                            _configView.Top = position.Top;
                            _configView.Width = position.Width;
                            _configView.Height = position.Height;
                            _configView.WindowState = (WindowState)position.WindowState;
                            RepositionWindow(_configView);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex);
                    }
                };

                // Saves RestoreBounds, which hold the normal-state size and position even while
                // the window is maximized or minimized. Math.Round uses banker's rounding, so
                // 100.5 is stored as 100 and 101.5 as 102. The window state is saved too, so a
                // window closed while minimized is restored minimized and then set back to Normal
                // by the code below.
                _configView.Closing += (s, _) =>
                {
                    _vmConfig.Unsubscribe();

                    if (_dataService.Data.Settings.Position == null)
                    {
                        _dataService.Data.Settings.Position = new Position();
                    }

                    _dataService.Data.Settings.Position.Left = Math.Round(_configView.RestoreBounds.Left);
                    _dataService.Data.Settings.Position.Top = Math.Round(_configView.RestoreBounds.Top);
                    _dataService.Data.Settings.Position.Width = Math.Round(_configView.RestoreBounds.Width);
                    _dataService.Data.Settings.Position.Height = Math.Round(_configView.RestoreBounds.Height);
                    _dataService.Data.Settings.Position.WindowState = (int)_configView.WindowState;

                    _eventAggregator.Publish(new SaveDataEvent());
                };

                // Clearing both references is what lets the next ShowConfigViewEvent build a new
                // window and view model.
                _configView.Closed += (s, _) =>
                {
                    _configView = null;
                    _vmConfig = null;
                    FlushMemory();
                };
            }

            if (!_configView.IsVisible)
            {
                _configView.Show();
            }

            _configView.Activate();

            if (_configView.WindowState == WindowState.Minimized)
            {
                _configView.WindowState = WindowState.Normal;
            }

            _configView.Focus();
        }

        /// <summary>
        /// Follows the same on-demand pattern as the config window, but only Left and Top are
        /// restored. The window fades in the first time it is displayed after being created.
        /// </summary>
        private void OnOpenSearchEvent(OpenSearchEvent e)
        {
            if (_searchView == null)
            {
                _vmSearch = new FindViewModel(_eventAggregator, _dataService, true);
                _searchView = new SearchView(_eventAggregator, _dataService) { DataContext = _vmSearch };

                _searchView.SourceInitialized += (s, _) =>
                {
                    try
                    {
                        var search = _dataService.Data.Settings.Search;

                        if (search != null)
                        {
                            _searchView.Left = search.Left;
                            _searchView.Top = search.Top;
                            RepositionWindow(_searchView);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex);
                    }
                };

                // Resetting _firstLoad makes the next newly created search window fade in again.
                _searchView.Closed += (s, _) =>
                {
                    _firstLoad = true;
                    _searchView = null;
                    _vmSearch = null;
                    FlushMemory();
                };
            }

            if (!_searchView.IsVisible)
            {
                _searchView.Show();
            }

            if (_firstLoad)
            {
                _firstLoad = false;
                // Animates opacity from 0 to 1 over 0.2 seconds.
                var da = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.2));
                _searchView.BeginAnimation(UIElement.OpacityProperty, da);
            }

            _searchView.Activate();
            _searchView.Focus();
        }

        /// <summary>
        /// Close raises Closed, whose handler clears the references and resets the fade-in flag.
        /// </summary>
        private void OnCloseSearchEvent(CloseSearchEvent e)
        {
            if (_searchView != null)
            {
                _searchView.Close();
            }
        }

        /// <summary>
        /// If the window is null, RepositionWindow skips it, but the save is still requested.
        /// </summary>
        private void OnRepositionWindowEvent(RepositionWindowEvent e)
        {
            RepositionWindow(e.Window);
            _eventAggregator.Publish(new SaveDataEvent());
        }

        /// <summary>
        /// Only the desktop and config windows are moved back; the search window stays where it is.
        /// Either window may be null.
        /// </summary>
        private void OnSendWindowToBackgroundEvent(object e)
        {
            SendWindowBack(_desktopView);
            SendWindowBack(_configView);
        }

        private void OnAccentColorChanged(AccentColorChanged accentColorChanged)
        {
            SetAccentColor(accentColorChanged.HexColor);
        }

        /// <summary>
        /// FocusBrush is assigned before FocusColor, so a throw in the second conversion leaves the
        /// brush already updated. An unparsable value makes the converter throw, and the error is
        /// logged.
        /// </summary>
        private void SetAccentColor(string hexColor)
        {
            try
            {
                Application.Current.Resources["FocusBrush"] = new System.Windows.Media.BrushConverter().ConvertFromInvariantString(hexColor);
                Application.Current.Resources["FocusColor"] = System.Windows.Media.ColorConverter.ConvertFromString(hexColor);
            }
            catch (Exception ex)
            {
                _log.Error("Could not set accent color: " + hexColor, ex);
            }
        }

        /// <summary>
        /// Replaces the source of the first merged resource dictionary, so the theme dictionary has
        /// to sit at index 0. A missing dictionary or theme file is logged, not thrown.
        /// </summary>
        private void OnThemeChanged(ThemeChanged themeChanged)
        {
            try
            {
                var themeName = themeChanged.IsDarkMode ? "DarkTheme" : "LightTheme";

                Application.Current.Resources.MergedDictionaries[0].Source = new Uri($"Themes/{themeName}.xaml", UriKind.RelativeOrAbsolute);
            }
            catch (Exception ex)
            {
                _log.Error("Could not set theme.", ex);
            }
        }

        /// <summary>
        /// This is a process-wide setting: every window of the app switches between
        /// hardware-accelerated and software-only rendering.
        /// </summary>
        private void OnSetRenderingModeEvent(SetRenderingModeEvent e)
        {
            System.Windows.Media.RenderOptions.ProcessRenderMode = e.UseGpu ? System.Windows.Interop.RenderMode.Default : System.Windows.Interop.RenderMode.SoftwareOnly;
        }

        /// <summary>
        /// Clamps a window to the virtual screen spanning all monitors, checking the top and left
        /// edges first and then the right and bottom. Example: with screen left 0 and width 1920, a
        /// window at Left 1800 with Width 400 reaches 2200, which exceeds 1920, so Left becomes
        /// 1520. Because the far edges are checked last, a window larger than the virtual screen
        /// ends up aligned to the right or bottom edge.
        /// </summary>
        private static void RepositionWindow(Window window)
        {
            if (window == null)
            {
                return;
            }

            if (window.Top < SystemParameters.VirtualScreenTop)
            {
                window.Top = SystemParameters.VirtualScreenTop;
            }

            if (window.Left < SystemParameters.VirtualScreenLeft)
            {
                window.Left = SystemParameters.VirtualScreenLeft;
            }

            if (window.Left + window.Width > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth)
            {
                window.Left = SystemParameters.VirtualScreenWidth + SystemParameters.VirtualScreenLeft - window.Width;
            }

            if (window.Top + window.Height > SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
            {
                window.Top = SystemParameters.VirtualScreenHeight + SystemParameters.VirtualScreenTop - window.Height;
            }

        }

        /// <summary>
        /// ORs one bit into the existing extended style rather than replacing it, so all other
        /// style flags are kept.
        /// </summary>
        private static void HideWindowFromAltTab(Window window)
        {
            if (window == null)
            {
                return;
            }

            var win = new WindowInteropHelper(window).Handle;

            // get current window styles
            var exStyle = GetWindowLong(win, -20);

            // set ToolWindow WindowStyle
            SetWindowLong(win, -20, exStyle | 0x00000080);
        }

        /// <summary>
        /// The flags leave size, position and activation unchanged, so only the window's place in
        /// the z-order changes.
        /// </summary>
        private static void SendWindowBack(Window window)
        {
            if (window == null)
            {
                return;
            }

            const UInt32 SWP_NOSIZE = 0x0001;
            const UInt32 SWP_NOMOVE = 0x0002;
            const UInt32 SWP_NOACTIVATE = 0x0010;

            var wih = new WindowInteropHelper(window);
            var flags = SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE;
            SetWindowPos(wih.Handle, new IntPtr(1), 0, 0, 0, 0, flags);
        }

        /// <summary>
        /// Win32 style accessors used by HideWindowFromAltTab.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr window, int index, int value);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr window, int index);

        /// <summary>
        /// Used by SendWindowBack. It returns false when the call fails, and that result is
        /// ignored.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Assigns an 8192-byte minimum working set to this process. It is called after the desktop
        /// view renders and after the config or search window closes.
        /// </summary>
        private static void FlushMemory()
        {
            Process.GetCurrentProcess().MinWorkingSet = new IntPtr(8192);
        }
    }
}

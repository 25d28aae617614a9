/*
 * Shows a Windows Forms tray icon whose whole lifetime is driven by aggregator events subscribed
 * in the constructor. A show event creates the icon once, a close event tears it down so a later
 * show can create it again, an update event replaces the icon image with one built from the
 * current accent color, and a desktop-error event displays a balloon. Mouse clicks on the icon are
 * turned into OpenContextMenuEvent publications, with the UseDoubleClick setting deciding whether
 * a single or a double left click opens the menu.
 */
using System;
using System.Windows.Forms;
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;

namespace wellevia.Services
{
    /// <summary>
    /// Display an icon with a context menu in the Windows system tray.
    /// </summary>
    internal class TrayService
    {
        private readonly ILogger _log;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        private readonly IImageService _imageService;
        private readonly IArgsService _argsService;

        // notification icon displayed in the system tray
        private NotifyIcon _notifyIcon;

        internal TrayService(ILogger log,
            IEventAggregator eventAggregator,
            IDataService dataService,
            IImageService imageService,
            IArgsService argsService)
        {
            _log = log;
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _imageService = imageService;
            _argsService = argsService;

            // Nothing is shown until a ShowNotifyIconEvent is published; every handler checks
            // whether the icon exists first.
            _eventAggregator.Subscribe<ShowNotifyIconEvent>(OnShowNotifyIconEvent);
            _eventAggregator.Subscribe<CloseNotifyIconEvent>(OnCloseNotifyIconEvent);
            _eventAggregator.Subscribe<UpdateNotifyIconEvent>(OnUpdateNotifyIconEvent);
            _eventAggregator.Subscribe<ShowDesktopError>(OnShowDesktopError);
        }

        private void OnShowDesktopError(ShowDesktopError e)
        {
            // The balloon has an empty title, no icon and a 2000 ms timeout; the null-conditional
            // makes this a no-op while the tray icon is not shown.
            _notifyIcon?.ShowBalloonTip(2000, string.Empty, e.Error, ToolTipIcon.None);
        }
        private void OnShowNotifyIconEvent(ShowNotifyIconEvent e)
        {
            try
            {
                // Repeated show events do not create a second icon or attach the click handlers
                // twice.
                if (_notifyIcon == null)
                {
                    // With an empty InstanceName the tooltip is "Wellevia Run"; with "Work" it
                    // becomes "Wellevia Run", a line break, then "Work".
                    _notifyIcon = new NotifyIcon
                    {
                        Icon = _imageService.GetTrayIcon(_dataService.Data.Settings.AccentColor),
                        Text = string.IsNullOrWhiteSpace(_argsService.InstanceName) ? "Wellevia Run" : "Wellevia Run" + Environment.NewLine + _argsService.InstanceName,
                        Visible = true
                    };
                    _notifyIcon.MouseClick += NotifyIcon_MouseClick;
                    _notifyIcon.MouseDoubleClick += NotifyIcon_MouseDoubleClick;
                }
            }
            catch (Exception ex)
            {
                // If anything in the initializer throws, _notifyIcon is never assigned and stays
                // null, so a later show event tries again.
                _log.Error("Could not display the system tray icon.", ex);
            }
        }

        private void OnCloseNotifyIconEvent(CloseNotifyIconEvent e)
        {
            if (_notifyIcon != null)
            {
                // Handlers are detached and the icon hidden before disposal so it leaves the tray
                // at once; the field is reset to null so a later show event can rebuild it.
                _notifyIcon.MouseClick -= NotifyIcon_MouseClick;
                _notifyIcon.MouseDoubleClick -= NotifyIcon_MouseDoubleClick;
                _notifyIcon.Visible = false;
                _notifyIcon.Icon.Dispose();
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
        }

        private void OnUpdateNotifyIconEvent(UpdateNotifyIconEvent e)
        {
            if (_notifyIcon != null)
            {
                // Does nothing while the icon is hidden; a later show event reads the current
                // accent color when it creates the icon.
                _notifyIcon.Icon = _imageService.GetTrayIcon(_dataService.Data.Settings.AccentColor);
            }
        }

        /// <summary>
        /// Display the ContextMenu on left or right click.
        /// </summary>
        private void NotifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // A left click opens the menu with false only when double click is off; a right click
            // always publishes the event with true.
            if (e.Button == MouseButtons.Left)
            {
                if (!_dataService.Data.Settings.UseDoubleClick)
                {
                    _eventAggregator.Publish(new OpenContextMenuEvent(false));
                }
            }
            else if (e.Button == MouseButtons.Right)
            {
                _eventAggregator.Publish(new OpenContextMenuEvent(true));
            }
        }

        /// <summary>
        /// Display the ContextMenu on left double click.
        /// </summary>
        private void NotifyIcon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Mirrors the single-click rule: a left double click opens the menu only when
            // UseDoubleClick is on, so exactly one of the two handlers reacts to a left click.
            if (e.Button == MouseButtons.Left && _dataService.Data.Settings.UseDoubleClick)
            {
                _eventAggregator.Publish(new OpenContextMenuEvent(false));
            }
        }
    }
}

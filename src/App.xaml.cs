using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using wellevia.Common;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;
using wellevia.Services;

namespace wellevia
{
    /// <summary>
    /// The start: creates the services and sets them going.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Stays null until OnStartup creates the logger, which is why the exception handler below
        /// uses a null-conditional call.
        /// </summary>
        private ILogger _log;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var argsService = new ArgsService(e.Args);
            // The logger is created before the single-instance check, so a second instance that is
            // about to shut down can still log.
            _log = new Logger(DataService.GetFilePath(argsService, ".log"));

            // Declared before the callback so the lambda captures the variable and uses the
            // aggregator assigned further down.
            IEventAggregator eventAggregator = null;
            var singleInstanceService = new SingleInstanceService(_log, argsService);
            // Arguments arrive as one string, split on spaces with empty entries dropped: "a  b"
            // becomes ["a", "b"]. Publishing is queued on the UI dispatcher so handlers run on the
            // UI thread.
            singleInstanceService.OnArgumentsReceived = args => Dispatcher.BeginInvoke(new Action(() =>
                eventAggregator.Publish(new ProcessArgsEvent(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)))));

            if (!singleInstanceService.IsFirstInstance())
            {
                // A second instance stops here, before any event aggregator or other service is
                // created.
                Shutdown();
                return;
            }

            eventAggregator = new EventAggregator();

            var dataService = new DataService(_log, eventAggregator, argsService);
            eventAggregator.Publish(new LoadDataEvent());

            // Settings are read only after LoadDataEvent has been published.
            var settings = dataService.Data.Settings;
            // The stored numeric level is cast directly to the LogLevel enum.
            _log.LogLevel = (LogLevel)settings.LogLevel;
            TranslationService.LanguageCode = settings.Language;

            var httpClient = new HttpClient();
            var utilsService = new UtilsService(_log, eventAggregator, argsService, httpClient);
            var imageService = new ImageService(_log, eventAggregator);
            var dialogService = new DialogService();
            var hotKeysService = new HotKeysService();

            var rsaService = new RsaService(_log);
            rsaService.ValidateLicense(dataService.Data.License);

            var updateService = new UpdateService(_log, utilsService);
            if (settings.CheckUpdates)
            {
                updateService.CheckNewVersion();
            }

            var usbService = new UsbService(eventAggregator);
            // These instances are not kept here; their constructors receive the shared aggregator
            // and services.
            new TrayService(_log, eventAggregator, dataService, imageService, argsService);
            new WindowService(_log, eventAggregator, dataService, dialogService, hotKeysService, utilsService, imageService, usbService, rsaService, updateService);

            // The initial state events are published only after every service above has been
            // constructed.
            eventAggregator.Publish(new ThemeChanged(settings.DarkMode));
            eventAggregator.Publish(new AccentColorChanged(settings.AccentColor));
            eventAggregator.Publish(new SetRenderingModeEvent(settings.UseGpu));
            eventAggregator.Publish(new ReloadIconsEvent());
            eventAggregator.Publish(new ShowDesktopViewEvent());
            if (settings.TrayIcon)
            {
                eventAggregator.Publish(new ShowNotifyIconEvent());
            }
            eventAggregator.Publish(new UpdateJumpListEvent());
            // The launch arguments go through the same event as arguments forwarded by later
            // instances.
            eventAggregator.Publish(new ProcessArgsEvent(e.Args));
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _log?.Error("Unhandled exception.", e.Exception);
            // Marking the exception handled keeps the application running after it is logged.
            e.Handled = true;
        }
    }
}

/*
 * Provides shared application info (install folder, executable path, product version, instance
 * name, shared HTTP client) and carries out launch actions requested over the event aggregator.
 * The constructor reads the path and version once and subscribes four handlers, so the service
 * reacts to startup arguments, jump-list refreshes, help requests and shortcut launches for as
 * long as the aggregator holds it. Shortcut launches pass through ExecuteShortcut, which resolves
 * the path with ResolveFullPath, expands environment variables, and picks an elevation route from
 * the RunAs flag, the Shift key and the file extension. Restart and the "-exit" argument both end
 * by publishing a request to close the desktop view.
 */
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;

namespace wellevia.Services
{
    internal class UtilsService : IUtilsService
    {
        private readonly ILogger _log;
        private readonly IEventAggregator _eventAggregator;
        private readonly IArgsService _argsService;
        private readonly HttpClient _httpClient;

        private readonly string _currentFolder;
        private readonly string _currentFile;
        private readonly string _currentVersion;
        private readonly string _currentProduct;
        private readonly string _currentProductCode;

        /// <summary>
        /// Extensions that can be started elevated, either through the shortcut's RunAs flag or by
        /// holding Shift. They are compared against a lower-cased extension, so ".EXE" also
        /// matches.
        /// </summary>
        private readonly string[] _runAsExtensions = new[]
        {
            ".exe",
            ".cmd",
            ".bat",
            ".msc"
        };

        /// <summary>
        /// Windows are not touched here. The running main module is read once for the path and
        /// version, and the four subscriptions stay active for the service's lifetime.
        /// </summary>
        internal UtilsService(ILogger log,
                             IEventAggregator eventAggregator,
                             IArgsService argsService,
                             HttpClient httpClient)
        {
            _log = log;
            _eventAggregator = eventAggregator;
            _argsService = argsService;
            _httpClient = httpClient;

            _currentFolder = AppDomain.CurrentDomain.BaseDirectory;
            _currentFile = Process.GetCurrentProcess().MainModule.FileName;
            _currentVersion = FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName).ProductVersion;
            _currentProduct = "Wellevia Run";
            _currentProductCode = "brun4";

            _eventAggregator.Subscribe<ProcessArgsEvent>(OnProcessArgsEvent);
            _eventAggregator.Subscribe<UpdateJumpListEvent>(OnUpdateJumpListEvent);
            _eventAggregator.Subscribe<OpenHelpEvent>(OnOpenHelpEvent);
            _eventAggregator.Subscribe<ExecuteShortcutEvent>(OnExecuteShortcutEvent);
        }

        public string CurrentFolder
        {
            get { return _currentFolder; }
        }

        public string CurrentFile
        {
            get { return _currentFile; }
        }

        public string CurrentVersion
        {
            get { return _currentVersion; }
        }

        public string CurrentProduct
        {
            get { return _currentProduct; }
        }

        public string CurrentProductCode
        {
            get { return _currentProductCode; }
        }

        /// <summary>
        /// Read from the argument service on each access rather than cached, and used by Restart to
        /// carry the instance over to the new process.
        /// </summary>
        public string CurrentInstance
        {
            get { return _argsService.InstanceName; }
        }

        public HttpClient HttpClient
        {
            get { return _httpClient; }
        }

        /// <summary>
        /// Restarts by spawning a hidden cmd.exe that waits, starts this executable again, and
        /// meanwhile asks the current process to close. Example: timeout 3, parameter "-settings"
        /// and instance "work" give the arguments /C timeout /T 3 &amp; start ""
        /// "&lt;CurrentFile&gt;" -settings -i=work. The empty quoted string is start's window
        /// title, so the quoted executable path is not taken as a title.
        /// </summary>
        public void Restart(int timeout, string parameter)
        {
            if (!string.IsNullOrEmpty(_argsService.InstanceName))
            {
                // Keeps the new process on the same named instance. If parameter is null, the
                // concatenation still yields " -i=name".
                parameter += " -i=" + _argsService.InstanceName;
            }

            Process.Start(new ProcessStartInfo
            {
                Arguments = string.Format("/C timeout /T {0} & start \"\" \"{1}\" {2}", timeout, CurrentFile, parameter),
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe")
            });

            // Published only after the helper process has been launched. The window service
            // handles this event by shutting the current process down, so the new copy starts once
            // the delay has passed.
            _eventAggregator.Publish(new CloseDesktopViewEvent());
        }

        /// <summary>
        /// Hands the target to the Windows shell, so a file opens with its associated program and a
        /// web address opens in the default browser. Disposing the Process object only frees its
        /// handle; the started program keeps running. Exceptions from Start are not caught here.
        /// </summary>
        public void Execute(string url)
        {
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    UseShellExecute = true,
                    FileName = url
                };

                process.Start();
            }
        }

        /// <summary>
        /// Each flag is tested separately, so several flags in one call each take effect. Events
        /// always go out in the fixed order shortcuts, settings, updates, about, user manual, exit,
        /// whatever order the arguments came in. For example, "-settings -exit" opens the Settings
        /// tab and then requests a close. An empty argument array does nothing.
        /// </summary>
        private void OnProcessArgsEvent(ProcessArgsEvent e)
        {
            if (e.Args.Length != 0)
            {
                // A separate parser for this argument set. A non-null result from GetArgValue
                // counts as the flag being present.
                var argsService = new ArgsService(e.Args);

                if (argsService.GetArgValue("-shortcuts") != null)
                {
                    _eventAggregator.Publish(new ShowConfigViewEvent());
                    _eventAggregator.Publish(new TabChangedEvent(Enums.TabType.Shortcuts));
                }

                if (argsService.GetArgValue("-settings") != null)
                {
                    _eventAggregator.Publish(new ShowConfigViewEvent());
                    _eventAggregator.Publish(new TabChangedEvent(Enums.TabType.Settings));
                }

                if (argsService.GetArgValue("-updates") != null)
                {
                    _eventAggregator.Publish(new ShowConfigViewEvent());
                    _eventAggregator.Publish(new TabChangedEvent(Enums.TabType.Updates));
                }

                if (argsService.GetArgValue("-about") != null)
                {
                    _eventAggregator.Publish(new ShowConfigViewEvent());
                    _eventAggregator.Publish(new TabChangedEvent(Enums.TabType.About));
                }

                if (argsService.GetArgValue("-usermanual") != null)
                {
                    // An empty section makes the help handler open the manual without a section
                    // suffix.
                    _eventAggregator.Publish(new OpenHelpEvent(""));
                }

                if (argsService.GetArgValue("-exit") != null)
                {
                    _eventAggregator.Publish(new CloseDesktopViewEvent());
                }
            }
        }

        /// <summary>
        /// Rebuilds the taskbar jump list with three tasks: configure, user manual and exit.
        /// Clearing first means repeated events replace the tasks rather than adding duplicates,
        /// and nothing reaches the shell until Apply. Any failure is only logged as a warning, so a
        /// jump-list problem does not stop the app.
        /// </summary>
        private void OnUpdateJumpListEvent(UpdateJumpListEvent e)
        {
            try
            {
                var jumpList = JumpList.GetJumpList(Application.Current);

                // Attaches a new list to the application when none has been set yet.
                if (jumpList == null)
                {
                    jumpList = new JumpList();
                    JumpList.SetJumpList(Application.Current, jumpList);
                }

                jumpList.JumpItems.Clear();

                var path = CurrentFile;

                // This task starts the executable again with "-shortcuts". Underscores are
                // stripped from the translated titles because WPF labels use them to mark access
                // keys, and they would otherwise show literally in the jump list.
                var jumpTaskSettings = new JumpTask
                {
                    ApplicationPath = path,
                    Arguments = "-shortcuts",
                    WorkingDirectory = CurrentFolder,
                    IconResourcePath = path,
                    IconResourceIndex = -101,
                    Title = TranslationService.GetValue("Configure").Replace("_", "")
                };

                // Opens the online manual directly by its address, without starting this
                // executable.
                var jumpTaskUserManual = new JumpTask
                {
                    ApplicationPath = "https://manuals.example/usermanuals/brun.pdf",
                    IconResourcePath = path,
                    IconResourceIndex = -102,
                    Title = TranslationService.GetValue("UserManual").Replace("_", "")
                };

                var jumpTaskExit = new JumpTask
                {
                    ApplicationPath = path,
                    Arguments = "-exit",
                    WorkingDirectory = CurrentFolder,
                    IconResourcePath = path,
                    IconResourceIndex = -103,
                    Title = TranslationService.GetValue("Exit").Replace("_", "")
                };

                jumpList.JumpItems.Add(jumpTaskSettings);
                jumpList.JumpItems.Add(jumpTaskUserManual);
                jumpList.JumpItems.Add(jumpTaskExit);
                jumpList.Apply();
            }
            catch (Exception ex)
            {
                _log.Warn("Could not set jump list.", ex);
            }
        }

        /// <summary>
        /// Prefers a manual PDF placed next to the executable. Only when that file is missing does
        /// it open the online manual. A given section is appended to the address exactly as it is,
        /// with no separator added; for example, "#page=4" is concatenated unchanged.
        /// </summary>
        private void OnOpenHelpEvent(OpenHelpEvent e)
        {
            // check for an offline user manual
            
            var offlineManual = Path.Combine(_currentFolder, "brun.pdf");

            if (File.Exists(offlineManual))
            {
                Execute(offlineManual);
                return;
            }

            if (string.IsNullOrWhiteSpace(e.Section))
            {
                Execute("https://manuals.example/usermanuals/brun.pdf");
            }
            else
            {
                Execute("https://manuals.example/usermanuals/brun.pdf" + e.Section);
            }
        }

        /// <summary>
        /// With Ctrl held, a shortcut that has child shortcuts launches each child in order instead
        /// of itself. Without Ctrl, or when there are no children, the shortcut itself is launched.
        /// A null shortcut is ignored. The keyboard state is read at the moment the event is
        /// handled.
        /// </summary>
        private void OnExecuteShortcutEvent(ExecuteShortcutEvent e)
        {
            if (e.Shortcut == null)
            {
                return;
            }

            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (e.Shortcut.Shortcuts.Count > 0)
                {
                    foreach (var shortcut in e.Shortcut.Shortcuts)
                    {
                        ExecuteShortcut(shortcut);
                    }

                    return;
                }
            }

            ExecuteShortcut(e.Shortcut);
        }

        /// <summary>
        /// Launches one shortcut through the shell and ignores entries with no path. Any failure,
        /// including a path that could not be resolved, is logged and sent to the desktop view as
        /// an error message rather than thrown.
        /// </summary>
        private void ExecuteShortcut(Shortcut shortcut)
        {
            if (shortcut == null || string.IsNullOrWhiteSpace(shortcut.Path))
            {
                return;
            }

            try
            {
                using (var process = new Process())
                {
                    var startInfo = new ProcessStartInfo();

                    process.StartInfo = startInfo;
                    startInfo.UseShellExecute = true;

                    // Expands variables, strips quotes, and may replace a volume label with a
                    // drive root; see ResolveFullPath.
                    var resolvedPath = ResolveFullPath(shortcut.Path);

                    startInfo.FileName = resolvedPath;

                    // parameters support environment variables

                    if (!string.IsNullOrWhiteSpace(shortcut.Parameters))
                    {
                        startInfo.Arguments = Environment.ExpandEnvironmentVariables(shortcut.Parameters);
                    }

                    // start in support environment variables and double quotes around path

                    if (!string.IsNullOrWhiteSpace(shortcut.StartIn))
                    {
                        // Quotes are trimmed after expansion, so a quoted "%TEMP%" becomes a plain
                        // folder path.
                        startInfo.WorkingDirectory = Environment.ExpandEnvironmentVariables(shortcut.StartIn).Trim('\"');
                    }

                    // check if elevation is required

                    var extension = Path.GetExtension(resolvedPath).ToLower();

                    // The RunAs flag elevates only the listed types. A .msc console is run through
                    // mmc.exe, with the console path quoted in front of any existing arguments.
                    // For example, C:\x\a.msc with parameters /s gives mmc.exe "C:\x\a.msc" /s.
                    // Trim drops the trailing space when there were no parameters.
                    if (shortcut.RunAs && _runAsExtensions.Contains(extension))
                    {
                        if (extension == ".msc")
                        {
                            startInfo.FileName = Path.Combine(Environment.SystemDirectory, "mmc.exe");
                            startInfo.Arguments = ("\"" + resolvedPath + "\" " + startInfo.Arguments).Trim();
                        }

                        startInfo.Verb = "runas";
                    }

                    // check for SHIFT key down and whether it is possible to elevate the process

                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        // Shift forces the runas verb for the listed types even when the RunAs
                        // flag is off. Unlike the RunAs branch, a .msc file keeps its own path as
                        // FileName here.
                        if (_runAsExtensions.Contains(extension))
                        {
                            startInfo.Verb = "runas";
                        }
                        else
                        {
                            // For other targets, only http and https addresses are redirected:
                            // rundll32 shows the shell's Open With dialog for the address, and any
                            // expanded parameters are replaced. All other files start normally.
                            if (Uri.TryCreate(startInfo.FileName, UriKind.Absolute, out var uriResult))
                            {
                                if (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps)
                                {
                                    // use "Open with" window for elevation
                                    startInfo.Arguments = Path.Combine(Environment.SystemDirectory, "shell32.dll") + ",OpenAs_RunDLL " + resolvedPath;
                                    startInfo.FileName = Path.Combine(Environment.SystemDirectory, "rundll32.exe");
                                }
                            }
                        }
                    }

                    process.Start();
                }
            }
            catch (Exception ex)
            {
                // Logs both the display name and the unresolved path, so the entry can be found in
                // the settings.
                _log.Warn("Could not execute: " + shortcut.Name + " (" + shortcut.Path + ")", ex);
                _eventAggregator.Publish(new ShowDesktopError(ex.Message));
            }
        }

        /// <summary>
        /// Resolves a shortcut path in stages. It first expands environment variables and trims
        /// quotes, and returns at once if a file or folder exists there or the text is an http or
        /// https address. Otherwise it treats the first path segment as a volume label and swaps it
        /// for the root of a ready drive with that label, compared case-insensitively.
        /// </summary>
        private string ResolveFullPath(string path)
        {
            // environment variables in path

            var fullPath = Environment.ExpandEnvironmentVariables(path).Trim('\"');

            if (File.Exists(fullPath) || Directory.Exists(fullPath))
            {
                return fullPath;
            }

            if (Uri.TryCreate(fullPath, UriKind.Absolute, out var uriResult))
            {
                if (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps)
                {
                    return fullPath;
                }
            }

            // support volume labels

            // full path can become invalid, for example when the volume label of a removable disk has changed

            try
            {
                // For "BACKUP\tools\x.exe" the first segment is "BACKUP". For an ordinary "C:\..."
                // path it is "C:", which matches only a drive whose label is that exact text.
                var volumeName = fullPath.Split(Path.DirectorySeparatorChar).FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(volumeName))
                {
                    // Drives that are not ready are filtered out before VolumeLabel is read,
                    // because reading it on an empty removable drive throws.
                    var driveName = DriveInfo.GetDrives().Where(x => x.IsReady).FirstOrDefault(x => string.Equals(x.VolumeLabel, volumeName, StringComparison.InvariantCultureIgnoreCase))?.Name;

                    if (driveName != null)
                    {
                        // Keeps everything after the label, starting at its separator, and joins
                        // it to the drive's root name.
                        fullPath = driveName + fullPath.Substring(volumeName.Length);

                        if (File.Exists(fullPath) || Directory.Exists(fullPath))
                        {
                            return fullPath;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Drive enumeration errors are only logged; the path computed so far is still
                // returned.
                _log.Warn("Failed to read volume information while resolving path: " + path + ".", ex);
            }

            // Returns the last value computed. That is the expanded path, or the remapped path
            // when a labelled drive was found but the target was not on it. The launch attempt
            // then reports the missing file.
            return fullPath;
        }
    }
}

/*
 * Produces images for the UI: a drawn tray icon and window icon in a given colour, and an icon for
 * each shortcut entry. Shortcut icons are loaded when a LoadImageEvent arrives. The handler
 * resolves the shortcut's Icon and Path through a fixed order of fallbacks and writes the result
 * to shortcut.Image, recursing into children when asked. Lookups share a dictionary cache keyed
 * both by file extension and by embedded resource name. PATH directories are read once into a
 * static list.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Principal;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;

using SysIcon = System.Drawing.Icon;

using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;
using Pen = System.Drawing.Pen;
using Point = System.Windows.Point;
using SystemColors = System.Windows.SystemColors;

namespace wellevia.Services
{
    internal class ImageService : IImageService
    {
        private readonly ILogger _log;
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Root folder, next to the executable, for custom icon files and per-host website images.
        /// </summary>
        private string _iconsFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icons");
        /// <summary>
        /// Static, so all instances share the PATH list and it is built only on first use.
        /// </summary>
        private static Collection<string> _paths;

        #region P/Invoke

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        #endregion

        internal ImageService(ILogger log, IEventAggregator eventAggregator)
        {
            _log = log;
            _eventAggregator = eventAggregator;

            // Because of this subscription, shortcut icons are loaded whenever a LoadImageEvent is
            // published rather than by direct calls.
            _eventAggregator.Subscribe<LoadImageEvent>(OnLoadImageEvent);
        }

        /// <summary>
        /// One cache holds two kinds of key: file extensions such as ".txt" from LoadIconFromFile
        /// and resource names such as "folder" from LoadIconFromResource. Extension keys use the
        /// default case-sensitive comparer, while the skip check below ignores case.
        /// </summary>
        private Dictionary<string, BitmapSource> _resourceBitmaps = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Files with these extensions are not cached by extension. Each such file gets its own
        /// extracted icon instead of the first one seen for its type.
        /// </summary>
        private readonly string[] _skipExtensions = {".exe", ".lnk", ".msc", ".ico", ".scr", ".cur"};

        /// <summary>
        /// hexColor must be a value ColorTranslator.FromHtml accepts, such as "#3A7BD5". The
        /// returned icon is a clone taken before the native handle is destroyed, and the caller
        /// owns it.
        /// </summary>
        public SysIcon GetTrayIcon(string hexColor)
        {
            var bmp = new Bitmap(32, 32);
            var g = Graphics.FromImage(bmp);

            g.SmoothingMode = SmoothingMode.AntiAlias;

            var pen = new Pen(ColorTranslator.FromHtml(hexColor), 6)
            {
                Alignment = PenAlignment.Center
            };

            g.DrawEllipse(pen, new Rectangle(2, 2, 27, 27));
            g.DrawLine(pen, new System.Drawing.Point(2, -2), new System.Drawing.Point(2, 10));

            // GetHicon creates a native icon that FromHandle does not take ownership of. That is
            // why the icon is cloned and DestroyIcon is called explicitly below.
            var hIcon = bmp.GetHicon();
            var icon = SysIcon.FromHandle(hIcon);
            var originalIcon = (SysIcon) icon.Clone();

            bmp.Dispose();
            g.Dispose();
            pen.Dispose();
            icon.Dispose();

            DestroyIcon(hIcon);

            return originalIcon;
        }

        /// <summary>
        /// The Path element is never placed in a visual tree. Measure and Arrange at the geometry's
        /// bounds give it the size and position RenderTargetBitmap needs to draw it at 96 DPI.
        /// </summary>
        public ImageSource GetWindowIcon(string hexColor)
        {
            var path = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 0,16 A 1,1 0 0 1 32,16 M 0,16 A 1,1 1 0 0 32,16 M 0,16 V 0,1"),
                Stroke = (SolidColorBrush) new BrushConverter().ConvertFrom(hexColor),
                StrokeThickness = 5,
                ClipToBounds = true,
                SnapsToDevicePixels = true,
                Stretch = Stretch.UniformToFill
            };

            // The bounds come from the geometry alone, with no pen, so the bitmap size does not
            // include the 5-pixel stroke.
            var bounds = path.Data.GetRenderBounds(null);

            path.Measure(bounds.Size);
            path.Arrange(bounds);

            var image = new RenderTargetBitmap((int) bounds.Width, (int) bounds.Height, 96, 96, PixelFormats.Default);
            image.Render(path);

            return image;
        }

        /// <summary>
        /// Returns null for a missing file. Any read or decode error is logged and also returns
        /// null.
        /// </summary>
        public BitmapSource LoadImageFromPath(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                var image = new BitmapImage();

                using (var stream = File.OpenRead(path))
                {
                    image.BeginInit();
                    image.StreamSource = stream;
                    // OnLoad decodes the whole stream during EndInit, so the image stays valid
                    // after the using block closes the file. Freezing it lets any thread use it.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    image.Freeze();
                }

                return image;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return null;
            }
        }

        private void OnLoadImageEvent(LoadImageEvent e)
        {
            LoadIcon(e.Shortcut, e.LoadSubLevels);
        }

        /// <summary>
        /// Extracts the icon associated with the file and converts it to a frozen WPF bitmap. The
        /// result is cached per extension unless the extension is in _skipExtensions. Returns null
        /// when the file is missing or extraction fails.
        /// </summary>
        private BitmapSource LoadIconFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var extension = Path.GetExtension(path);

            if (_resourceBitmaps.ContainsKey(extension))
            {
                return _resourceBitmaps[extension];
            }

            BitmapSource result = null;

            try
            {
                var icon = SysIcon.ExtractAssociatedIcon(path);

                if (icon != null)
                {
                    var bitmapIcon = icon.ToBitmap();
                    // GetHbitmap allocates a GDI bitmap that only DeleteObject releases. It is
                    // deleted once the BitmapSource has been copied from it.
                    var hIcon = bitmapIcon.GetHbitmap();

                    var source = Imaging.CreateBitmapSourceFromHBitmap(hIcon, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    source.Freeze();

                    result = source.Clone();
                    result.Freeze();

                    bitmapIcon.Dispose();
                    icon.Dispose();

                    DeleteObject(hIcon);

                    if (!_skipExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                        _resourceBitmaps.Add(extension, result);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return null;
            }

            return result;
        }

        /// <summary>
        /// Loads Icons/{resourceName}.png from the application's own resources through a pack URI
        /// and caches it by name. The names used in this file are "items", "folder" and
        /// "undefined".
        /// </summary>
        private BitmapSource LoadIconFromResource(string resourceName)
        {
            if (string.IsNullOrWhiteSpace(resourceName))
            {
                return null;
            }

            if (_resourceBitmaps.ContainsKey(resourceName))
            {
                return _resourceBitmaps[resourceName];
            }

            var icon = new BitmapImage(new Uri($"pack://application:,,,/Icons/{resourceName}.png", UriKind.Absolute));
            icon.Freeze();

            _resourceBitmaps.Add(resourceName, icon);

            return _resourceBitmaps[resourceName];
        }

        /// <summary>
        /// Shortcuts with children are groups: they use the custom icon, else a website image for
        /// an http or https Path, else "items". Leaf shortcuts try, in order: the custom icon, a
        /// blank path, a UNC path, a folder, a file, each PATH directory, a website image, and a
        /// leading volume label. If none of these gives an image, they fall back to "undefined".
        /// </summary>
        private void LoadIcon(Shortcut shortcut, bool loadSubLevels)
        {
            // A rooted Icon value replaces the icons folder, because Path.Combine keeps the later
            // rooted part. A null Icon yields the folder itself, which File.Exists rejects.
            var iconFile = System.IO.Path.Combine(_iconsFolder, shortcut.Icon ?? string.Empty);
            // Expands environment variables and strips surrounding double quotes. A quoted
            // "%windir%\notepad.exe" becomes the expanded path without its quotes.
            var path = string.IsNullOrWhiteSpace(shortcut.Path) ? null : System.Environment.ExpandEnvironmentVariables(shortcut.Path).Trim('\"');

            if (shortcut.Shortcuts != null && shortcut.Shortcuts.Any())
            {
                if (File.Exists(iconFile))
                {
                    shortcut.Image = LoadImageFromPath(iconFile);
                }
                else
                {
                    if (Uri.TryCreate(path, UriKind.Absolute, out var result) &&
                        (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps))
                    {
                        try
                        {
                            if (path != null)
                            {
                                var url = new UriBuilder(path);
                                var host = url.Host.Replace("www.", string.Empty);
                                var file = System.IO.Path.Combine(_iconsFolder, host + ".png");

                                shortcut.Image = LoadImageFromPath(file);
                            }
                        }
                        catch
                        {
                            shortcut.Image = null;
                        }

                        if (shortcut.Image == null)
                        {
                            shortcut.Image = LoadIconFromResource("items");
                        }
                    }
                    else
                    {
                        shortcut.Image = LoadIconFromResource("items");
                    }
                }

                // Each child gets its Parent set before its own icon is resolved. Passing true
                // down the recursion loads the whole subtree.
                if (loadSubLevels)
                {
                    foreach (var child in shortcut.Shortcuts)
                    {
                        child.Parent = shortcut;
                        LoadIcon(child, true);
                    }
                }
            }
            else
            {
                // A custom icon file that fails to decode falls through to the path-based lookup
                // instead of leaving the image null.
                if (File.Exists(iconFile))
                {
                    shortcut.Image = LoadImageFromPath(iconFile);
                    if (shortcut.Image != null)
                    {
                        return;
                    }
                }

                if (string.IsNullOrWhiteSpace(path))
                {
                    shortcut.Image = LoadIconFromResource("undefined");
                }
                else if (path.StartsWith(@"\\"))
                {
                    if (System.IO.Path.GetExtension(path).Length == 0)
                    {
                        shortcut.Image = LoadIconFromResource("folder");
                    }
                    else
                    {
                        shortcut.Image = LoadIconFromResource("undefined");
                    }
                }
                else if (Directory.Exists(path))
                {
                    shortcut.Image = LoadIconFromResource("folder");
                }
                else if (File.Exists(path))
                {
                    shortcut.Image = LoadIconFromFile(path);
                }
                else
                {
                    // Treats the path as a bare program name such as "notepad.exe" and tries it
                    // under each PATH directory in order; the first existing file wins. An
                    // exception from any entry stops the whole search rather than skipping that
                    // entry.
                    var envPaths = GetEnvironmentPaths();

                    foreach (var p in envPaths)
                    {
                        try
                        {
                            var filePath = System.IO.Path.Combine(p, path);

                            if (File.Exists(filePath))
                            {
                                shortcut.Image = LoadIconFromFile(filePath);
                                return;
                            }
                        }
                        catch
                        {
                            break;
                        }
                    }

                    if (Uri.TryCreate(path, UriKind.Absolute, out var result))
                    {
                        if (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps)
                        {
                            try
                            {
                                var url = new UriBuilder(path);
                                var host = url.Host.Replace("www.", string.Empty);
                                var file = System.IO.Path.Combine(_iconsFolder, host + ".png");

                                shortcut.Image = LoadImageFromPath(file);
                            }
                            catch
                            {
                                shortcut.Image = null;
                            }

                            if (shortcut.Image == null)
                            {
                                shortcut.Image = LoadIconFromResource("undefined");
                            }

                            return;
                        }
                    }

                    // Handles paths that begin with a volume label instead of a drive letter. The
                    // first segment is compared, ignoring case, with the labels of ready drives.
                    // On a match it is replaced by that drive's root name, so "Backup\docs\a.txt"
                    // resolves onto the drive labelled "Backup".
                    try
                    {
                        var volumeName = path.Split(System.IO.Path.DirectorySeparatorChar).FirstOrDefault();
                        if (!string.IsNullOrWhiteSpace(volumeName))
                        {
                            var volumeLetter = DriveInfo.GetDrives()
                                .Where(x => x.IsReady)
                                .FirstOrDefault(x => string.Equals(x.VolumeLabel, volumeName, StringComparison.InvariantCultureIgnoreCase))?.Name;

                            if (volumeLetter != null)
                            {
                                path = volumeLetter + path.Substring(volumeName.Length);

                                if (File.Exists(path))
                                {
                                    shortcut.Image = LoadIconFromFile(path);
                                    return;
                                }

                                if (Directory.Exists(path))
                                {
                                    shortcut.Image = LoadIconFromResource("folder");
                                    return;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Warn($"Failed to read volume information while resolving icon for: {shortcut.Path}.", ex);
                    }

                    // Reached when no earlier branch returned, including when the volume lookup
                    // threw.
                    shortcut.Image = LoadIconFromResource("undefined");
                }
            }
        }

        /// <summary>
        /// Splits PATH on the platform separator, expands any variables in each entry and drops
        /// empty entries. Because the list is built once, later changes to PATH within the process
        /// are not seen.
        /// </summary>
        private static IEnumerable<string> GetEnvironmentPaths()
        {
            if (_paths == null)
            {
                _paths = new Collection<string>();

                var pathsEnv = System.Environment.GetEnvironmentVariable("PATH");

                if (pathsEnv != null)
                {
                    foreach (var path in pathsEnv.Split(System.IO.Path.PathSeparator))
                    {
                        var subPath = System.Environment.ExpandEnvironmentVariables(path);

                        if (subPath.Length > 0)
                        {
                            _paths.Add(subPath);
                        }
                    }
                }
            }

            return _paths;
        }
    }
}

/*
 * User preferences persisted through XML, plus a Position class for window geometry. Each field
 * initializer matches its DefaultValue attribute. XmlSerializer omits a property whose value
 * equals its DefaultValue and does not apply that attribute when reading, so the initializers are
 * what restore an omitted value on load. Only properties backed by a field raise PropertyChanged.
 * The auto-properties change silently, so bindings to them do not refresh.
 */
using System;
using System.ComponentModel;
using System.Windows;
using wellevia.Common;

namespace wellevia.Data
{
    public class Settings : ObservableObject
    {
        /// <summary>
        /// These initial values must stay equal to the DefaultValue attributes below. If they
        /// differ, a value left out on save comes back as something else on load.
        /// </summary>
        private bool _darkMode = true;
        private bool _alwaysOnTop = true;
        private bool _useGpu = true;
        private bool _desktopIcon = true;
        private int _size = 30;
        private int _border = 5;
        private double _opacity = 0.8;
        private string _accentColor = "#FFFF1848";
        private int _fontSize = 12;
        private double _iconSize = 16;
        private int _toolbarPosition = 2;
        private bool _useAccentColor = true;

        [DefaultValue(true)]
        public bool DarkMode
        {
            get => _darkMode;
            set
            {
                // Like the other notifying setters here, this raises PropertyChanged even if the
                // value is unchanged.
                _darkMode = value;
                OnPropertyChanged(nameof(DarkMode));
            }
        }

        [DefaultValue(true)]
        public bool AlwaysOnTop
        {
            get => _alwaysOnTop;
            set
            {
                _alwaysOnTop = value;
                OnPropertyChanged(nameof(AlwaysOnTop));
            }
        }

        /// <summary>
        /// No initializer, so the int default of 0 matches the attribute.
        /// </summary>
        [DefaultValue(0)]
        public int LogLevel { get; set; }

        [DefaultValue(true)]
        public bool CheckUpdates { get; set; } = true;

        [DefaultValue("en-US")]
        public string Language { get; set; } = "en-US";

        [DefaultValue(true)]
        public bool TrayIcon { get; set; } = true;

        [DefaultValue(true)]
        public bool UseGpu
        {
            get => _useGpu;
            set
            {
                _useGpu = value;
                OnPropertyChanged(nameof(UseGpu));
            }
        }

        [DefaultValue(true)]
        public bool DesktopIcon
        {
            get => _desktopIcon;
            set
            {
                _desktopIcon = value;
                OnPropertyChanged(nameof(DesktopIcon));
            }
        }

        [DefaultValue(30)]
        public int Size
        {
            get => _size;
            set
            {
                _size = value;
                OnPropertyChanged(nameof(Size));
            }
        }

        [DefaultValue(5)]
        public int Border
        {
            get => _border;
            set
            {
                _border = value;
                OnPropertyChanged(nameof(Border));
            }
        }

        [DefaultValue(0.8)]
        public double Opacity
        {
            get => _opacity;
            set
            {
                // Stores the value rounded to one decimal. For example, 0.83 becomes 0.8 and 0.76
                // becomes 0.8. Reading back may therefore differ from what was assigned, and the
                // notification still fires.
                _opacity = Math.Round(value, 1);
                OnPropertyChanged(nameof(Opacity));
            }
        }

        [DefaultValue("#FFFF1848")]
        public string AccentColor
        {
            get => _accentColor;
            set
            {
                _accentColor = value;
                OnPropertyChanged(nameof(AccentColor));
            }
        }

        [DefaultValue(12)]
        public int FontSize
        {
            get => _fontSize;
            set
            {
                _fontSize = value;
                OnPropertyChanged(nameof(FontSize));
            }
        }

        [DefaultValue(16)]
        public double IconSize
        {
            get => _iconSize;
            set
            {
                _iconSize = value;
                OnPropertyChanged(nameof(IconSize));
            }
        }

        [DefaultValue(false)]
        public bool DisplayTooltips { get; set; }

        [DefaultValue(false)]
        public bool UseDoubleClick { get; set; }

        [DefaultValue(true)]
        public bool UseAccentColor
        {
            get => _useAccentColor;
            set
            {
                _useAccentColor = value;
                OnPropertyChanged(nameof(UseAccentColor));
            }
        }

        [DefaultValue(false)]
        public bool ShowNames { get; set; }

        [DefaultValue(true)]
        public bool AllowMovement { get; set; } = true;

        [DefaultValue(true)]
        public bool AutoSelect { get; set; } = true;

        [DefaultValue(true)]
        public bool ConfirmDeletion { get; set; } = true;

        [DefaultValue(true)]
        public bool TextWrapping { get; set; } = true;

        [DefaultValue(true)]
        public bool AutoAccessKeys { get; set; } = true;

        [DefaultValue(true)]
        public bool DisplayExtensions { get; set; } = true;

        [DefaultValue(true)]
        public bool HiddenFiles { get; set; } = true;

        [DefaultValue(true)]
        public bool HiddenFolders { get; set; } = true;

        [DefaultValue(100)]
        public int MaxFiles { get; set; } = 100;

        [DefaultValue(100)]
        public int MaxFolders { get; set; } = 100;

        /// <summary>
        /// Hotkeys are kept as plain strings. Nothing in this class parses or validates them.
        /// </summary>
        [DefaultValue("Ctrl+Q")]
        public string HotKeySearch { get; set; } = "Ctrl+Q";

        [DefaultValue("Ctrl+`")]
        public string HotKeyDesktop { get; set; } = "Ctrl+`";

        [DefaultValue("Ctrl+1")]
        public string HotKeyConfig { get; set; } = "Ctrl+1";

        [DefaultValue("Ctrl+2")]
        public string HotKeyTopMost { get; set; } = "Ctrl+2";

        [DefaultValue(1)]
        public double Scale { get; set; } = 1;

        [DefaultValue(0)]
        public double Top { get; set; } = 0;

        /// <summary>
        /// Has no DefaultValue, so it is always written. A new instance starts at half the primary
        /// screen width as reported by WPF SystemParameters at construction time.
        /// </summary>
        public double Left { get; set; } = (SystemParameters.FullPrimaryScreenWidth / 2);

        /// <summary>
        /// Default strings of six and seventeen characters. This class gives no meaning to the
        /// individual characters.
        /// </summary>
        [DefaultValue("111111")]
        public string Sections { get; set; } = "111111";

        [DefaultValue("11111111111111111")]
        public string ToolbarButtons { get; set; } = "11111111111111111";

        [DefaultValue(2)]
        public int ToolbarPosition
        {
            get => _toolbarPosition;
            set
            {
                _toolbarPosition = value;
                OnPropertyChanged(nameof(ToolbarPosition));
            }
        }

        /// <summary>
        /// Position and Search have no initializer, so they are null until assigned or
        /// deserialized. Unlike AppData.Settings, they are not created on demand.
        /// </summary>
        public Position Position { get; set; }

        public Search Search { get; set; }
    }

    /// <summary>
    /// Window geometry. Top and Left have no DefaultValue and are always serialized. The other
    /// members are omitted when they equal their defaults.
    /// </summary>
    [Serializable()]
    public class Position
    {
        [DefaultValue(540)] public double Width { get; set; } = 540;
        [DefaultValue(440)] public double Height { get; set; } = 440;
        public double Top { get; set; }
        public double Left { get; set; }
        [DefaultValue(0)] public int WindowState { get; set; }
        [DefaultValue(160)] public double TreeLeft { get; set; } = 160;
        [DefaultValue(120)] public double TreeRight { get; set; } = 120;
    }
}

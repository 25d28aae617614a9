/*
 * Tree node for a launchable entry. It holds persisted fields (name, path, parameters, working
 * folder, icon, flags) and a child list that nests Shortcut objects to any depth. Runtime-only
 * state such as parent link, selection, expansion, image and dimming is marked XmlIgnore and is
 * rebuilt after loading. Most setters raise PropertyChanged for WPF binding. Two derived read-only
 * properties build display text, a tooltip and an access-key label from the stored fields.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using wellevia.Common;

namespace wellevia.Data
{
    [Serializable()]
    public class Shortcut : ObservableObject
    {
        private string _name;
        private string _path;
        private string _parameters;
        private string _startIn;
        private string _icon;
        private bool _runAs;
        private bool _dynamic;
        private ObservableCollection<Shortcut> _shortcuts;
        private Shortcut _parent;
        private bool _isSelected;
        private bool _isExpanded;

        /// <summary>
        /// NonSerialized covers binary serialization of the field. The XmlIgnore on the Image
        /// property keeps the bitmap out of XML.
        /// </summary>
        [NonSerialized] private BitmapSource _image;

        private bool _isDimmed;
        private bool _accessDenied;


        [DefaultValue("")]
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        [DefaultValue("")]
        public string Path
        {
            get => _path;
            set
            {
                _path = value;
                OnPropertyChanged(nameof(Path));
            }
        }

        [DefaultValue("")]
        public string Parameters
        {
            get => _parameters;
            set
            {
                _parameters = value;
                OnPropertyChanged(nameof(Parameters));
            }
        }

        [DefaultValue("")]
        public string StartIn
        {
            get => _startIn;
            set
            {
                _startIn = value;
                OnPropertyChanged(nameof(StartIn));
            }
        }

        [DefaultValue("")]
        public string Icon
        {
            get => _icon;
            set
            {
                _icon = value;
                OnPropertyChanged(nameof(Icon));
            }
        }

        [DefaultValue(false)]
        public bool RunAs
        {
            get => _runAs;
            set
            {
                _runAs = value;
                OnPropertyChanged(nameof(RunAs));
            }
        }

        [DefaultValue(false)]
        public bool Dynamic
        {
            get => _dynamic;
            set
            {
                _dynamic = value;
                OnPropertyChanged(nameof(Dynamic));
            }
        }

        /// <summary>
        /// Created on first read, so the getter never returns null. XmlSerializer fills children
        /// through Add on this instance.
        /// </summary>
        public ObservableCollection<Shortcut> Shortcuts
        {
            get
            {
                return _shortcuts is null ? 
                   _shortcuts = new ObservableCollection<Shortcut>() : _shortcuts;
            }
        }

        /// <summary>
        /// XmlSerializer calls this ShouldSerialize pattern method, so an empty child list is left
        /// out of the XML. Reading Shortcuts here also creates the collection if it did not exist.
        /// </summary>
        public bool ShouldSerializeShortcuts() => Shortcuts.Any();

        [XmlIgnore] public string Tooltip
        {
            // If Parameters is blank, returns Path, or null when Path is blank too. Otherwise
            // returns Path and Parameters on two lines. For example, Path "C:\a.exe" with
            // Parameters "-x" gives "C:\a.exe", a newline, then "-x".
            get
            {
                if (string.IsNullOrWhiteSpace(Parameters))
                {
                    return string.IsNullOrWhiteSpace(Path) ? null : Path;
                }
                return Path + Environment.NewLine + Parameters;
            }
        }

        /// <summary>
        /// Not serialized, which keeps the XML a tree without back-references. After loading it is
        /// null until code assigns it.
        /// </summary>
        [XmlIgnore]
        public Shortcut Parent
        {
            get => _parent;
            set
            {
                _parent = value;
                OnPropertyChanged(nameof(Parent));
            }
        }

        [XmlIgnore]
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        [XmlIgnore]
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        [XmlIgnore]
        public BitmapSource Image
        {
            get => _image;
            set
            {
                _image = value;
                OnPropertyChanged(nameof(Image));
            }
        }

        [XmlIgnore]
        public bool IsDimmed
        {
            get => _isDimmed;
            set
            {
                _isDimmed = value;
                OnPropertyChanged(nameof(IsDimmed));
            }
        }

        /// <summary>
        /// DynamicLoaded and IsTemporary are plain auto-properties, so changing them raises no
        /// notification.
        /// </summary>
        [XmlIgnore]
        public bool DynamicLoaded { get; set; }

        [XmlIgnore]
        public bool IsTemporary { get; set; }

        [XmlIgnore]
        public bool AccessDenied
        {
            get => _accessDenied;
            set
            {
                _accessDenied = value;
                OnPropertyChanged(nameof(AccessDenied));
            }
        }

        [XmlIgnore]
        public string NameAccess
        {
            // Builds a label for WPF access keys, where an underscore marks the key. "Notes"
            // becomes "_Notes", so N is the key. "My_App" already contains an underscore and is
            // returned unchanged. Null or whitespace names are returned as they are.
            get
            {
                if (string.IsNullOrWhiteSpace(_name))
                {
                    return _name;
                }
                if (_name.IndexOf('_') == -1)
                {
                    return "_" + _name;
                }
                return _name;
            }
        }
    }
}

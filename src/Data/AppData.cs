/*
 * Root object for XML persistence, saved under the element "brun". It holds the settings, the
 * top-level shortcut list and a license string. Both Settings and Shortcuts are created on first
 * access, so callers never see null after reading them.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace wellevia.Data
{
    [Serializable()]
    [System.Xml.Serialization.XmlRoot("brun")]
    public class AppData : Common.ObservableObject
    {
        private ObservableCollection<Shortcut> _shortcuts;
        private Settings _settings;

        public Settings Settings
        {
            get
            {
                // If no Settings was deserialized or assigned, a default instance is created here
                // and kept. Assigning null through the setter is repaired on the next read.
                _settings = _settings is null ? new Settings() : _settings;
                return _settings;
            }
            set => _settings = value;
        }

        /// <summary>
        /// Get-only, but XmlSerializer can still fill a read-only collection property by calling
        /// Add on the instance this getter returns.
        /// </summary>
        public ObservableCollection<Shortcut> Shortcuts
        {
            get
            {
                return _shortcuts is null ? 
                   _shortcuts = new ObservableCollection<Shortcut>() : _shortcuts;
            }
        }

        [DefaultValue("")] public string License { get; set; }
    }
}

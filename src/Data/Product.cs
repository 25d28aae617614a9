/*
 * XML-mapped description of a product: paths, a version and a list of items. Each item carries XML
 * fields plus runtime-only fields marked XmlIgnore. Only IsSelected raises change notification, so
 * UI bindings track selection but not changes to the other properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using wellevia.Common;

namespace wellevia.Data
{
    [Serializable()]
    [System.Xml.Serialization.XmlRoot("Product")]
    public class Product
    {
        public string Url { get; set; }
        public string PathExe { get; set; }
        public string PathIni { get; set; }
        public string PathPdf { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Stays null unless deserialization or a caller supplies a list.
        /// </summary>
        public List<Item> Items { get; set; }
    }

    [Serializable()]
    public class Item : ObservableObject
    {
        private bool _isSelected;

        public string Name { get; set; }
        public string Size { get; set; }
        public string Desc { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// The XmlIgnore properties from here on are never read from or written to XML. After
        /// loading they hold defaults until code sets them.
        /// </summary>
        [XmlIgnore]
        public string LocalVersion { get; set; }

        [XmlIgnore]
        public string Description { get; set; }

        [XmlIgnore]
        public Uri Source { get; set; }

        [XmlIgnore]
        public string Destination { get; set; }

        [XmlIgnore]
        public bool IsSelected
        {
            get => _isSelected;
            // Raises PropertyChanged on every assignment, even when the value does not change.
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }
}

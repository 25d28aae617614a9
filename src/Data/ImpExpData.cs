/*
 * Uses the same "brun" root name as AppData, but carries only a shortcut collection, with no
 * settings or license.
 */
using System;
using System.Collections.ObjectModel;

namespace wellevia.Data
{
    [Serializable()]
    [System.Xml.Serialization.XmlRoot("brun")]
    public class ImpExpData
    {
        /// <summary>
        /// No initializer, so this stays null until it is assigned or filled by deserialization.
        /// </summary>
        public Collection<Shortcut> Shortcuts { get; set; }
    }
}

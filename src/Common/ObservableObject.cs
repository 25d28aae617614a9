/*
 * Base class that raises PropertyChanged for bindings, with an overridable OnPropertyChanged that
 * derived classes can call.
 */
using System;
using System.ComponentModel;

namespace wellevia.Common
{
    [Serializable]
    public class ObservableObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Keeps subscribed handlers out of serialized data.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

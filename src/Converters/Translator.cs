/*
 * Single shared source of translated strings: the indexer looks each key up through
 * TranslationService, and Invalidate raises a change for "Item[]", which makes WPF re-read every
 * indexer binding.
 */
using System.ComponentModel;
using wellevia.Services;

namespace wellevia.Converters
{
    public class Translator : INotifyPropertyChanged
    {
        Translator() { }
        public static Translator Instance { get; } = new Translator();
        public string this[string text] { get => TranslationService.GetValue(text); }
        public event PropertyChangedEventHandler PropertyChanged;
        public void Invalidate()
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}

/*
 * Describes a tab by a fixed type and help-section string, plus a notifying IsSelected flag for
 * binding.
 */
using wellevia.Common;
using wellevia.Enums;

namespace wellevia.Data
{
    public class TabData : ObservableObject
    {
        private bool _isSelected;

        /// <summary>
        /// Internal, so only code in this assembly can create tabs. Type and HelpSection cannot
        /// change afterwards.
        /// </summary>
        internal TabData(TabType type, string helpSection)
        {
            Type = type;
            HelpSection = helpSection;
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public TabType Type { get; }

        public string HelpSection { get; }
    }
}

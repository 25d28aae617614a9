/*
 * Code-behind for a settings panel that remembers which expanders are open and captures hotkeys
 * typed into four text boxes. When its view model arrives as the data context, expander states are
 * restored from a string of '1'/'0' characters in the settings. When the panel is unloaded, the
 * current states are written back in the same form and a save is requested. Key-down builds text
 * such as "Ctrl+Shift+" followed by a key name and stores it in the hotkey chosen by the box's
 * Tag. Key-up then clears incomplete combinations and calls the view model's matching update
 * method.
 */
using wellevia.Events;
using wellevia.ViewModels;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace wellevia.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Captured from the data context. The unload and key handlers all use it, so they depend
        /// on a SettingsViewModel having been set first.
        /// </summary>
        SettingsViewModel _vm;

        public SettingsView()
        {
            InitializeComponent();
            DataContextChanged += new DependencyPropertyChangedEventHandler(OnDataContextChanged);
            Unloaded += new RoutedEventHandler(OnUnloaded);
        }

        ~SettingsView()
        {
        }

        void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = e.NewValue as SettingsViewModel;
            if (vm != null)
            {
                _vm = vm;
                var expanders = MainStackPanel.Children.OfType<Expander>().ToList();
                var sections = _vm.DataService.Data.Settings.Sections;
                // Expander order matches character order. If Sections is null or its length
                // differs from the expander count, the XAML defaults stay.
                if (expanders?.Count == sections?.Length)
                {
                    for (int i = 0; i < expanders.Count(); i++)
                    {
                        expanders[i].IsExpanded = sections[i] == '1';
                    }
                }
            }
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            var expanders = MainStackPanel.Children.OfType<Expander>().ToList();
            var sb = new StringBuilder();
            for (int i = 0; i < expanders.Count(); i++)
            {
                // For example, three expanders with only the first open produce "100".
                sb.Append(expanders[i].IsExpanded ? '1' : '0');
            }
            _vm.DataService.Data.Settings.Sections = sb.ToString();
            _vm.EventAggregator.Publish(new SaveDataEvent());
        }

        void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Windows keys and Tab are left unhandled, so Tab still moves focus.
            if (key == Key.LWin || key == Key.RWin || key == Key.Tab)
            {
                return;
            }
            var sb = new StringBuilder();
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.None)
            {
                sb.Append("Ctrl+");
            }
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.None)
            {
                sb.Append("Shift+");
            }
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != ModifierKeys.None)
            {
                sb.Append("Alt+");
            }
            // A lone modifier leaves text ending in '+', like "Ctrl+", which key-up treats as
            // incomplete.
            if (key != Key.LeftCtrl && key != Key.RightCtrl && key != Key.LeftAlt && key != Key.RightAlt && key != Key.LeftShift && key != Key.RightShift)
            {
                var keyIndex = (int)key;
                // The key's name comes from the service's table, matched on the key's numeric
                // value.
                var keyString = _vm.HotKeysService.Keys.FirstOrDefault(x => x.Value == keyIndex).Key;
                sb.Append(keyString);
            }
            var combination = sb.ToString();
            // A combination already held by any of the four hotkeys, including this box's own, is
            // swallowed with no change.
            if (_vm.HotKeyDesktop == combination || _vm.HotKeySearch == combination || _vm.HotKeyConfig == combination || _vm.HotKeyTopMost == combination)
            {
                e.Handled = true;
                return;
            }
            // Tags 1 to 4 select desktop, search, config or top-most; any other tag changes
            // nothing.
            switch (Convert.ToInt32((sender as TextBox).Tag))
            {
                case 1:
                    _vm.HotKeyDesktop = combination;
                    break;
                case 2:
                    _vm.HotKeySearch = combination;
                    break;
                case 3:
                    _vm.HotKeyConfig = combination;
                    break;
                case 4:
                    _vm.HotKeyTopMost = combination;
                    break;
            }
            // Marking the event handled keeps the key from being typed as text into the box.
            e.Handled = true;
        }

        void TextBox_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            switch (Convert.ToInt32((sender as TextBox).Tag))
            {
                //Desktop
                case 1:
                    // For example, "Ctrl+F5" is kept, while "Ctrl+" (a modifier released alone) or
                    // a bare "F5" is cleared. The update call then runs with the kept or empty
                    // value.
                    if (!_vm.HotKeyDesktop.Contains('+') || _vm.HotKeyDesktop.EndsWith("+"))
                    {
                        _vm.HotKeyDesktop = string.Empty;
                    }
                    _vm.UpdateHotKeyDesktop();
                    break;

                //Search
                case 2:
                    if (!_vm.HotKeySearch.Contains('+') || _vm.HotKeySearch.EndsWith("+"))
                    {
                        _vm.HotKeySearch = string.Empty;
                    }
                    _vm.UpdateHotKeySearch();
                    break;

                //Config
                case 3:
                    if (!_vm.HotKeyConfig.Contains('+') || _vm.HotKeyConfig.EndsWith("+"))
                    {
                        _vm.HotKeyConfig = string.Empty;
                    }
                    _vm.UpdateHotKeyConfig();
                    break;

                //TopMost
                case 4:
                    if (!_vm.HotKeyTopMost.Contains('+') || _vm.HotKeyTopMost.EndsWith("+"))
                    {
                        _vm.HotKeyTopMost = string.Empty;
                    }
                    _vm.UpdateHotKeyTopMost();
                    break;
            }
        }
    }
}

/*
 * Code-behind for the shortcut tree. It restores and saves layout state (outer column widths and
 * toolbar button visibility) in the shared settings. It also turns mouse, keyboard and
 * drag-and-drop input on tree items into SelectedShortcut changes and into DropEvent,
 * ShortcutMoveToEvent and ExecuteShortcutEvent published through the view model's event
 * aggregator. The tree is re-bound when a ReloadEvent arrives. Most handlers read _vm, so the view
 * model must be set as DataContext first. The ReloadEvent subscription taken at that point is
 * released on unload, after settings are updated and a SaveDataEvent is published.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.ViewModels;

namespace wellevia.Views
{
    public partial class ShortcutsView
    {
        /// <summary>
        /// True while a tree item's context menu is open; TreeView_MouseMove checks it to avoid
        /// starting a drag.
        /// </summary>
        private bool                      _contextMenuIsOpen = false;
        private ShortcutsViewModel        _vm;
        /// <summary>
        /// Token returned by Subscribe, needed to unsubscribe in OnUnloaded.
        /// </summary>
        private Guid                      _subscriber;
        /// <summary>
        /// Container of the last selected tree item; the move buttons use it to scroll that item
        /// into view.
        /// </summary>
        private TreeViewItem              _selectedTreeViewItem;

        public ShortcutsView()
        {
            InitializeComponent();
            // Setup that needs the view model runs in OnDataContextChanged, not in the
            // constructor.
            DataContextChanged += OnDataContextChanged;
            Unloaded += OnUnloaded;
            SizingGrid.SizeChanged += SizingGrid_SizeChanged;
        }

        ~ShortcutsView()
        {

        }

        private void OnDataContextChanged(
            object                      sender,                                        
            DependencyPropertyChangedEventArgs  e
        )
        {
            // Any DataContext that is not a ShortcutsViewModel, including null, is ignored.
            if (e.NewValue is ShortcutsViewModel vm)
            {
                _vm                    = vm;
                _subscriber            =  _vm.EventAggregator.Subscribe<
                    ReloadEvent
                >(OnReloadEvent);

                if (_vm.DataService.Data.Settings.Position != null)
                {
                    // The saved pixel widths become star weights, so only their ratio matters:
                    // saved values of 200 and 300 give the two outer columns a 2:3 split.
                    this.MainGrid.ColumnDefinitions[0].Width = new GridLength((int) _vm.DataService.Data.Settings.Position.TreeLeft, GridUnitType.Star);
                    this.MainGrid.ColumnDefinitions[2].Width = new GridLength((int) _vm.DataService.Data.Settings.Position.TreeRight, GridUnitType.Star);
                    ScrollViewer?.Focus();
                }

                string toolbarButtons = _vm.DataService.Data.Settings.ToolbarButtons;
                // Each character maps by position to context menu item i and toolbar child i. A
                // '1' checks and shows it, and any other character unchecks and collapses it, so
                // "101" shows the first and third buttons.
                for (int i = 0; i < toolbarButtons.Length; i++)
                {
                    MenuItem menuItem = ToolbarBorder.ContextMenu.Items[i] as MenuItem;
                    menuItem.IsChecked = toolbarButtons[i] == '1';
                    ToolbarWrapPanel.Children[i].Visibility = toolbarButtons[i] == '1' ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // save size of the two outer tree columns
            if (_vm.DataService.Data.Settings.Position == null)
            {
                _vm.DataService.Data.Settings.Position = new Position();
            }
            // ActualWidth is truncated to int; OnDataContextChanged later reuses these pixel
            // values as star weights.
            _vm.DataService.Data.Settings.Position.TreeLeft  = (int) this.MainGrid.ColumnDefinitions[0].ActualWidth;
            _vm.DataService.Data.Settings.Position.TreeRight = (int) this.MainGrid.ColumnDefinitions[2].ActualWidth;

            // save visibility of toolbar buttons
            List<Button> buttons = ToolbarWrapPanel.Children.OfType<Button>().ToList();
            StringBuilder sb     = new StringBuilder();
            for (int i = 0; i < buttons.Count(); i++)
            {
                // Produces one '1' or '0' per button in panel order, which is the same format
                // OnDataContextChanged reads back.
                sb.Append(buttons[i].Visibility == Visibility.Visible ? '1' : '0');
            }
            _vm.DataService.Data.Settings.ToolbarButtons = sb.ToString();
                
            // Settings are updated before SaveDataEvent is published so the save includes them;
            // unsubscribing comes last.
            _vm.EventAggregator.Publish<SaveDataEvent>(new SaveDataEvent());
            _vm.EventAggregator.Unsubscribe(_subscriber);
        }

        private void SizingGrid_SizeChanged(object      sender, 
                                            SizeChangedEventArgs  e)
        {
            // When the sizing grid becomes narrower than MainGrid, both outer columns reset to
            // equal 144* weights, which drops the restored ratio and splits their space evenly.
            if (e.NewSize.Width < MainGrid.ActualWidth)
            {
                MainGrid.ColumnDefinitions[0].Width = new GridLength(144, GridUnitType.Star);
                MainGrid.ColumnDefinitions[2].Width = new GridLength(144, GridUnitType.Star);
            }
        }
        private void TreeView_Drop(
            object           sender, 
            DragEventArgs  e
        )
        {
            // A drop on the tree itself carries no parent and index -1.
            _vm.EventAggregator.Publish<DropEvent>(new DropEvent(e.Data, null, -1));
        }

        private void TreeView_MouseDown(
            object           sender, 
            MouseButtonEventArgs  e
        )
        {
            // Clears the selection both on the shortcut's own flag and in the view model.
            if (_vm.SelectedShortcut != null)
            {
                _vm.SelectedShortcut.IsSelected = false;
                _vm.SelectedShortcut            = null;
            }

            ScrollViewer?.Focus();
        }

        private void TreeView_MouseMove(
            object           sender, 
            MouseEventArgs  e
        )
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // A drag starts only from an item's text or icon while the left button is held,
                // and never while a context menu is open.
                if (e.OriginalSource is TextBlock ||
                    e.OriginalSource is Image)
                {
                    if (_contextMenuIsOpen)
                    {
                        return;                    
                    }
                    // The dragged entry is the tree's selected value, read from
                    // TreeView.SelectedValue.
                    Shortcut entry = TreeView.SelectedValue as Shortcut;

                    if (entry != null)
                    {
                        DataObject dragData = GetDataObject(entry);
                        DragDrop.DoDragDrop(TreeView, dragData, DragDropEffects.All);
                    }
                }
            }
        }

        private DataObject GetDataObject(Shortcut shortcut)
        {
            DataObject data = new DataObject();
            // The Shortcut object is always included, so drop targets can get it back by its type.
            data.SetData(shortcut);
            // Environment variables are expanded and surrounding quotes trimmed; a blank path
            // gives null, which Uri.TryCreate rejects.
            string url = string.IsNullOrWhiteSpace(shortcut.Path) ? null : System.Environment.ExpandEnvironmentVariables(shortcut.Path).Trim('"');
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                // Absolute local paths also parse, with the file scheme, so only http and https
                // paths get the extra formats; a path such as C:\tools\a.exe gets only the object.
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    string
                        fileName = string.Join("", shortcut.Name.Split(Path.GetInvalidFileNameChars()));
                    string
                        urlFile = Path.Combine(Path.GetTempPath(), $"{fileName}.url");
                    // Overwrites any earlier file of the same name in the temp folder, writing
                    // UTF-8 without a byte-order mark.
                    using (StreamWriter w = new StreamWriter(urlFile, false, new UTF8Encoding(false)))
                    {
                        w.WriteLine("[InternetShortcut]");
                        w.WriteLine("URL=" + url);
                    }
                    // The file-drop format lets targets that accept files receive the .url
                    // shortcut.
                    data.SetData(DataFormats.FileDrop, new[] { urlFile });
                    MemoryStream
                        urlStream = new MemoryStream(Encoding.Unicode.GetBytes(url + "\n" + shortcut.Name + '\0'));
                    data.SetData("text/x-moz-url", urlStream);
                }
            }

         return data;
        }
        private void TreeView_PreviewKeyUp(
            object           sender,
            KeyEventArgs  e
        )
        {
            // With nothing selected, every key-up is swallowed.
            if (_vm.SelectedShortcut == null)
            {
                e.Handled = true;
                return;
            }

            TreeViewItem treeViewItem = e.OriginalSource as TreeViewItem;

            if (e.Key == Key.Return)
            {
                _vm.EventAggregator.Publish<ExecuteShortcutEvent>(new ExecuteShortcutEvent(_vm.SelectedShortcut));
                treeViewItem?.BringIntoView();
                e.Handled = true;
            }

            // The modifier check needs Shift alone, so Ctrl+Shift+Up does nothing. This check is
            // separate from the Return check, so Shift+Return still executes.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Shift)
            {
                switch (e.Key)
                {
                    case Key.Up:
                        _vm.EventAggregator.Publish<ShortcutMoveToEvent>(new ShortcutMoveToEvent(_vm.SelectedShortcut, Direction.Up));
                        treeViewItem?.BringIntoView();
                        e.Handled = true;
                        break;
                    case Key.Down:
                        _vm.EventAggregator.Publish<ShortcutMoveToEvent>(new ShortcutMoveToEvent(_vm.SelectedShortcut, Direction.Down));
                        treeViewItem?.BringIntoView();
                        e.Handled = true;
                        break;
                    case Key.Left:
                        _vm.EventAggregator.Publish<ShortcutMoveToEvent>(new ShortcutMoveToEvent(_vm.SelectedShortcut, Direction.Left));
                        treeViewItem?.BringIntoView();
                        e.Handled = true;
                        break;
                    case Key.Right:
                        _vm.EventAggregator.Publish<ShortcutMoveToEvent>(new ShortcutMoveToEvent(_vm.SelectedShortcut, Direction.Right));
                        treeViewItem?.BringIntoView();
                        e.Handled = true;
                        break;
                    default:
                        break;
                }
            }
        }

        private void TreeView_SelectedItemChanged(
            object                               sender,
            RoutedPropertyChangedEventArgs<object>  e
        )
        {
            // Null values are ignored, so SelectedShortcut keeps its previous value when the tree
            // clears its selection.
            if (e.NewValue == null)
             {
                 return;
             }

             // An item that is not a Shortcut sets SelectedShortcut to null.
             _vm.SelectedShortcut = e.NewValue as Shortcut;

             TreeView.Focus();
        }

        private void TreeViewItem_ContextMenuOpened(
            object                               sender,
            RoutedEventArgs  e
        )
        {
            // Read by TreeView_MouseMove; reset when the menu closes.
            _contextMenuIsOpen = true;
        }

        private void TreeViewItem_ContextMenuClosed(
            object                               sender,
            RoutedEventArgs  e
        )
        {
            _contextMenuIsOpen = false;
        }

        private void TreeViewItem_Drop(
            object           sender,
            DragEventArgs  e
        )
        {
            // A drop within 10 pixels of the item's top inserts before the item; a lower drop goes
            // into it. For example, Y = 4 inserts before it, and Y = 15 nests it as a child with
            // index -1.
            bool upperHalf = e.GetPosition(sender as TreeViewItem).Y < 10;
            TreeViewItem tvItem = sender as TreeViewItem;

            if (tvItem != null)
            {
                Shortcut shortcut = tvItem.DataContext as Shortcut;

                if (shortcut != null)
                {
                    if (upperHalf)
                    {
                        if (shortcut.Parent == null)
                        {
                            // Root items are indexed in TreeView.Items and children in their
                            // parent's Shortcuts list, so the index always refers to the item's
                            // own sibling list.
                            _vm.EventAggregator.Publish<DropEvent>(new DropEvent(e.Data, null, TreeView.Items.IndexOf(shortcut)));
                        }
                        else
                        {
                            _vm.EventAggregator.Publish<DropEvent>(new DropEvent(e.Data, shortcut.Parent, shortcut.Parent.Shortcuts.IndexOf(shortcut)));
                        }
                    }
                    else
                    {
                        _vm.EventAggregator.Publish<DropEvent>(new DropEvent(e.Data, shortcut, -1));
                    }
                }
            }
            
            // The event is marked handled in every case, even when the sender is not a
            // TreeViewItem.
            e.Handled = true;
        }

        private void TreeViewItem_MouseRightButtonDown(
            object           sender,
            MouseButtonEventArgs  e
        )
        {
            TreeViewItem tvItem = sender as TreeViewItem;

            if (tvItem != null)
            {
                Shortcut shortcut = tvItem.DataContext as Shortcut;

                if (shortcut != null)
                {
                    // Selects the item under the right click so that context-menu commands act on
                    // it.
                    shortcut.IsSelected  = true;
                    _vm.SelectedShortcut = shortcut;
                }
            }

            e.Handled = true;
        }

        private void TreeViewItem_OnItemSelected(
            object               sender, 
            RoutedEventArgs  e
        )
        {
            // Only the container is kept here; the data item is tracked through SelectedShortcut.
            _selectedTreeViewItem = e.OriginalSource as TreeViewItem;
        }

        private void MoveUp_Click(
            object                           sender,
            RoutedEventArgs  e
        )
        {
            // The move is published first and the remembered container is then scrolled into view.
            _vm.EventAggregator.Publish<ShortcutMoveToEvent>(new ShortcutMoveToEvent(_vm.SelectedShortcut, Direction.Up));
            _selectedTreeViewItem?.BringIntoView();
        }

        private void MoveDown_Click(
            object                           sender,
            RoutedEventArgs  e
        )
        {
            _vm.EventAggregator.Publish<ShortcutMoveToEvent>(new ShortcutMoveToEvent(_vm.SelectedShortcut, Direction.Down));
            _selectedTreeViewItem?.BringIntoView();
        }

        private void UserControl_KeyDown(
            object           sender,
            KeyEventArgs  e
        )
        {
            // Ctrl+F moves focus to the search box of the embedded find view.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.F)
            {
                FindView.SearchBox.Focus();
            }

            // Escape returns focus to the tree only when the search text is empty.
            if (e.Key == Key.Escape && string.IsNullOrEmpty(_vm.FindViewModel.SearchText))
            {
                TreeView.Focus();
            }
        }


        private void OnReloadEvent(ReloadEvent e)
        {
            // Queued on the application dispatcher so the ItemsSource assignment runs on the UI
            // thread, whichever thread publishes the event.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                TreeView.ItemsSource = _vm.DataService.Data.Shortcuts));
        }

    private void ToolbarMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                ContextMenu menu = menuItem.Parent as ContextMenu;
                if (menu != null)
                {
                    // The menu item's position in the menu selects the toolbar child at the same
                    // position, matching the order of the saved ToolbarButtons string.
                    var index = menu.Items.IndexOf(menuItem);
                    ToolbarWrapPanel.Children[index].Visibility = menuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
    }
}

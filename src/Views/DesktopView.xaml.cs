/*
 * Acts as a small desktop window that opens shortcut menus on click and accepts drag-and-drop onto
 * its shortcut list. Requests from the event aggregator open the left or right context menu. The
 * left menu fills folder shortcuts off the UI thread when a submenu item gets focus, and removes
 * that content again when the menu closes. A drag over the window raises opacity to 1 and shows a
 * drop popup bound to the shortcut tree. A drop publishes a DropEvent naming the target parent and
 * index, and a one-shot timer then closes the popup.
 */
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using Timer = System.Timers.Timer;

namespace wellevia.Views;

/// <summary>
/// Interaction logic for DesktopView.xaml
/// </summary>
public partial class DesktopView : Window
{
  private readonly IEventAggregator _eventAggregator;
  private readonly IDataService _dataService;
  private Timer? _dropPopupTimer;
  private ContextMenu? _leftContextMenu;
  private ContextMenu? _rightContextMenu;
  /// <summary>
  /// Set while a drag-move is in progress and cleared by the next left-button-up, so releasing the
  /// mouse after moving the window does not also open the menu.
  /// </summary>
  private bool _wasMoved = false;

  internal DesktopView(IEventAggregator eventAggregator, IDataService dataService)
  {
    _eventAggregator = eventAggregator;
    _dataService = dataService;
    InitializeComponent();
    _eventAggregator.Subscribe<OpenContextMenuEvent>(OnOpenContextMenuEvent);
    _eventAggregator.Subscribe<ShowDesktopError>(OnShowDesktopError);
  }

  /// <summary>
  /// Handle key down actions
  /// </summary>
  /// <param name="e"></param>
  protected override void OnKeyDown(KeyEventArgs e)
  {
    if (e.Key == Key.F1)
    {
      _eventAggregator.Publish(new OpenHelpEvent("#page=6"));
    }
    base.OnKeyDown(e);
  }

  /// <summary>
  /// Override closing, do not allow ALT-F4 to close down the application
  /// </summary>
  /// <param name="e"></param>
  protected override void OnClosing(CancelEventArgs e)
  {
    // Cancels only while Alt and F4 are both held at the moment of closing; a Close() call made
    // any other way still goes through.
    if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
    {
      if (Keyboard.IsKeyDown(Key.F4))
      {
        e.Cancel = true;
      }
    }
    base.OnClosing(e);
  }

  /// <summary>
  /// Handle item TreeViewItem drop
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void TreeViewItem_Drop(object sender, DragEventArgs e)
  {
    // A pointer in the top 10 pixels of an item inserts before it; lower down, the drop goes into
    // it. For example, Y = 4 over a child at index 2 gives (parent, 2), while Y = 25 gives
    // (shortcut, -1).
    bool isAboveItem = e.GetPosition((IInputElement)sender).Y < 10;
    // Restores the opacity saved in Window_DragEnter and starts the one-second timer that closes
    // the drop popup.
    _dataService.Data!.Settings.Opacity = PreviousOpacityValue;
    DropPopupTimer.Start();
    if (sender is TreeViewItem treeViewItem)
    {
      if (treeViewItem.DataContext is Shortcut shortcut)
      {
        if (isAboveItem)
        {
          if (shortcut.Parent == null)
          {
            // A top-level shortcut has no parent, so its index comes from the tree's own items and
            // the parent passed is null.
            _eventAggregator.Publish(new DropEvent(e.Data, null, TreeView.Items.IndexOf(shortcut)));
          }
          else
          {
            _eventAggregator.Publish(new DropEvent(e.Data, shortcut.Parent, shortcut.Parent.Shortcuts.IndexOf(shortcut)));
          }
        }
        else
        {
          _eventAggregator.Publish(new DropEvent(e.Data, shortcut, -1));
        }
      }
    }
    // Marks the drop handled so other handlers on the route do not process the same drop a second
    // time.
    e.Handled = true;
  }

  private void TreeView_DragEnter(object sender, DragEventArgs e)
  {
    // Dragging onto the popup's tree cancels the close that Window_DragLeave scheduled, so the
    // popup stays open while the pointer is over it.
    DropPopupTimer.Stop();
  }

  private void TreeView_DragLeave(object sender, DragEventArgs e)
  {
    DropPopupTimer.Start();
  }

  private void DropPopup_Close()
  {
    this.DropPopup.IsOpen = false;
    // Clearing ItemsSource unbinds the tree from the shortcut collection while the popup is
    // hidden; Window_DragEnter binds it again.
    TreeView.ItemsSource = null;
  }

  /// <summary>
  /// Timer on Tick event
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void DropPopup_TimerOnElapsed(object? sender, ElapsedEventArgs e)
  {
    // System.Timers.Timer raises Elapsed on a thread-pool thread, so the popup and tree are
    // changed on the UI dispatcher.
    Application.Current.Dispatcher.Invoke(() =>
    {
      DropPopup_Close();
    });
  }

  /// <summary>
  /// Created on first use with AutoReset off, so each Start fires Elapsed once, 1000 ms later.
  /// </summary>
  private Timer DropPopupTimer
  {
    get
    {
      if (_dropPopupTimer is null)
      {
        _dropPopupTimer = new Timer();
        _dropPopupTimer.Interval = 1000;
        _dropPopupTimer.Elapsed += DropPopup_TimerOnElapsed;
        _dropPopupTimer.AutoReset = false;
      }
      return _dropPopupTimer;
    }
  }

  public void OpenRightContextMenu()
  {
    // A request while the menu is already open only releases mouse capture; otherwise the window
    // is activated and the menu opens at the mouse pointer.
    if (RightContextMenu.IsOpen)
    {
      RightContextMenu.ReleaseMouseCapture();
    }
    else
    {
      this.Activate();
      RightContextMenu.PlacementTarget = this;
      RightContextMenu.Placement = PlacementMode.MousePoint;
      RightContextMenu.IsOpen = true;
    }
  }

  public void OpenLeftContextMenu()
  {
    // When there are no shortcuts, the config view opens instead of an empty menu.
    if (_dataService.Data!.Shortcuts.Any() == false)
    {
      _eventAggregator.Publish(new ShowConfigViewEvent());
      return;
    }
    if (LeftContextMenu.IsOpen)
    {
      LeftContextMenu.ReleaseMouseCapture();
    }
    else
    {
      this.Activate();
      LeftContextMenu.PlacementTarget = this;
      LeftContextMenu.Placement = PlacementMode.MousePoint;
      LeftContextMenu.IsOpen = true;
      // The handler is attached on each opening and detached inside LeftContextMenu_Closed, so
      // only one subscription is active per opening.
      LeftContextMenu.Closed += LeftContextMenu_Closed;
    }
  }

  /// <summary>
  /// Trigger release mouse capture
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void LeftContextMenu_Closed(object sender, RoutedEventArgs e)
  {
    // Removes the temporary folder and file entries from the whole tree and resets the loaded
    // flags, so the next opening reads the folders again.
    LeftContextMenu.Closed -= LeftContextMenu_Closed;
    LeftContextMenu.ReleaseMouseCapture();
    // Unload dynamic content to save memory
    UnloadDynamicContent(_dataService.Data!.Shortcuts);

    Process.GetCurrentProcess().MinWorkingSet = new IntPtr(8192);
  }

  /// <summary>
  /// Find the left context menu
  /// </summary>
  private ContextMenu LeftContextMenu
  {
    get
    {
      // Looked up once and cached. FindResource throws if the key is missing, and the as-cast
      // yields null if the resource is not a ContextMenu.
      _leftContextMenu ??= this.FindResource("LeftContextMenu") as ContextMenu;
      return _leftContextMenu!;
    }
  }

  /// <summary>
  /// Find the right context menu
  /// </summary>
  private ContextMenu RightContextMenu
  {
    get
    {
      _rightContextMenu ??= this.FindResource("RightContextMenu") as ContextMenu;
      return _rightContextMenu!;
    }
  }

  /// <summary>
  /// Handle context menu event
  /// </summary>
  /// <param name="e"></param>
  private void OnOpenContextMenuEvent(OpenContextMenuEvent e)
  {
    if (e.IsRightClick)
    {
      OpenRightContextMenu();
    }
    else
    {
      OpenLeftContextMenu();
    }
  }

  /// <summary>
  /// On show desktop error
  /// </summary>
  /// <param name="showDesktopError"></param>
  private void OnShowDesktopError(ShowDesktopError showDesktopError)
  {
    // Shows only when the DesktopIcon setting is on. The tooltip is attached to MainGrid, opened
    // by code, and closed and detached 2 seconds after it opens.
    if (_dataService.Data!.Settings.DesktopIcon)
    {
      // Dispatch tool tip popup on UI thread
      Application.Current.Dispatcher.Invoke(() =>
      {
        ToolTip tip = new ToolTip
        {
          Content = showDesktopError.Error,
          PlacementTarget = this.MainGrid,
          Placement = PlacementMode.Right
        };
        this.MainGrid.ToolTip = tip;
        tip.Opened += async (object obj, RoutedEventArgs args) =>
        {
          if (obj is ToolTip toolTip)
          {
            await Task.Delay(2000);
            toolTip.IsOpen = false;
            this.MainGrid.ToolTip = null;
          }
        };
        tip.IsOpen = true;
      });
    }
  }

  /// <summary>
  /// Lazy load dynamic content when submenu gets focus
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void MenuItem_GotFocus(object sender, RoutedEventArgs e)
  {
    if (sender is MenuItem menuItem)
    {
      if (menuItem.DataContext is Shortcut shortcut)
      {
        // Reads the folder on a worker thread. The continuation runs on the UI synchronization
        // context because it adds to an ObservableCollection bound to the menu. A null result adds
        // nothing.
        Task.Run(() => LoadDynamicContent(shortcut))
            .ContinueWith((t) =>
            {
              if (t.Result != null)
              {
                foreach (var item in t.Result)
                {
                  shortcut.Shortcuts.Add(item);
                }
                _eventAggregator.Publish(new LoadImageEvent(shortcut, false));
              }
            }, TaskScheduler.FromCurrentSynchronizationContext());
      }
    }
  }

  /// <summary>
  /// Handle icon button click
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void MenuItemIcon_Click(object sender, RoutedEventArgs e)
  {
    if (sender is Button button)
    {
      if (button.DataContext is Shortcut shortcut)
      {
        _eventAggregator.Publish(new ExecuteShortcutEvent(shortcut));
      }
    }
  }

  /// <summary>
  /// Returns temporary shortcuts for a dynamic folder: folders first, up to MaxFolders, then files,
  /// up to MaxFiles. It returns null when the shortcut is not dynamic, is already loaded, points to
  /// a missing folder, or fails.
  /// </summary>
  private List<Shortcut>? LoadDynamicContent(Shortcut shortcut)
  {
    // Locking on the shortcut and setting DynamicLoaded inside the lock means that when two focus
    // events race, the second sees the flag and gets null instead of duplicate items.
    lock (shortcut)
    if (shortcut.Dynamic && !shortcut.DynamicLoaded && Directory.Exists(shortcut.Path))
    {
      try
      {
        List<Shortcut> returnList = [];

        shortcut.DynamicLoaded = true;
        if (_dataService.Data!.Settings.MaxFolders > 0)
        {
          List<string> folders = [.. Directory.EnumerateDirectories(shortcut.Path)];
          // Hidden entries still count toward the limit even when skipped. With MaxFolders 3 and
          // folders a, b (hidden), c, d and HiddenFolders off, only a and c are returned.
          int numberOfFoldersToDisplay = folders.Count <= _dataService.Data!.Settings.MaxFolders ? folders.Count : _dataService.Data!.Settings.MaxFolders;
          for (int i = 0; i < numberOfFoldersToDisplay; i++)
          {
            bool isHidden = ((new DirectoryInfo(folders[i])).Attributes).HasFlag(FileAttributes.Hidden);
            if (!isHidden || _dataService.Data.Settings.HiddenFolders)
            {
              // IsTemporary marks the item for removal by UnloadDynamicContent. Dynamic lets a
              // subfolder be expanded in turn, and IsDimmed marks hidden entries.
              Shortcut item = new Shortcut { Path = folders[i], Name = Path.GetFileName(folders[i]), Dynamic = true, IsTemporary = true, IsDimmed = isHidden };
              returnList.Add(item);
              _eventAggregator.Publish(new LoadImageEvent(item, false));
            }
          }
        }
        if (_dataService.Data.Settings.MaxFiles > 0)
        {
          List<string> files = [.. Directory.EnumerateFiles(shortcut.Path)];
          int numberOfFilesToDisplay = files.Count <= _dataService.Data!.Settings.MaxFiles ? files.Count : _dataService.Data!.Settings.MaxFiles;
          for (int i = 0; i < numberOfFilesToDisplay; i++)
          {
            bool isHidden = ((new FileInfo(files[i])).Attributes).HasFlag(FileAttributes.Hidden);
            if (!isHidden || _dataService.Data.Settings.HiddenFiles)
            {
              // With DisplayExtensions off, "report.txt" is shown as "report".
              string fileName = _dataService.Data!.Settings.DisplayExtensions ? Path.GetFileName(files[i]) : Path.GetFileNameWithoutExtension(files[i]);
              Shortcut item = new Shortcut { Path = files[i], Name = fileName, Dynamic = true, IsTemporary = true, IsDimmed = isHidden };
              returnList.Add(item);
              _eventAggregator.Publish(new LoadImageEvent(item, false));
            }
          }
        }
        return returnList;
      }
      catch
      {
        // On any exception, no partial list is returned and DynamicLoaded stays true, so the
        // folder is not retried until the menu closes.
        shortcut.AccessDenied = true;
      }
    }
    return null;
  }

  /// <summary>
  /// Recursive call to unload dynamic content, adding the dynamic content to be removed to a list
  /// </summary>
  /// <param name="shortcuts"></param>
  private void UnloadDynamicContent(ObservableCollection<Shortcut> shortcuts)
  {
    // Items are collected first and removed afterwards, because removing from a collection while
    // enumerating it with foreach throws. Temporary items are not searched, since their children
    // go with them.
    List<Shortcut> removeList = [];
    // Gather all nested shortcuts to be removed and call recursively
    foreach (var shortcut in shortcuts)
    {
      shortcut.DynamicLoaded = false;
      if (shortcut.IsTemporary)
        removeList.Add(shortcut);
      else
        UnloadDynamicContent(shortcut.Shortcuts);
    }
    // Perform the removal of the nested shortcuts
    foreach (var shortcut in removeList)
    {
      shortcuts.Remove(shortcut);
    }
  }

  private void Window_DragEnter(object sender, DragEventArgs e)
  {
    // Saves the current opacity so DragLeave or Drop can restore it, and binds the tree only while
    // a drag is active.
    PreviousOpacityValue = _dataService.Data!.Settings.Opacity;
    _dataService.Data!.Settings.Opacity = 1;
    TreeView.ItemsSource = _dataService.Data!.Shortcuts;
    DropPopup.IsOpen = true;
  }

  private void Window_DragLeave(object sender, DragEventArgs e)
  {
    _dataService.Data!.Settings.Opacity = PreviousOpacityValue;
    DropPopupTimer.Start();
  }

  private void Window_Drop(object sender, DragEventArgs e)
  {
    _dataService.Data!.Settings.Opacity = PreviousOpacityValue;
    DropPopupTimer.Start();
    // A drop on the window itself has no target shortcut, which the null parent and index -1
    // express.
    _eventAggregator.Publish(new DropEvent(e.Data, null, -1));
  }

  private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e)
  {
    OpenLeftContextMenu();
  }

  private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
  {
    if (_wasMoved)
    {
      _wasMoved = false;
      return;
    }
    // With UseDoubleClick on, a single click does nothing here and Window_MouseDoubleClick opens
    // the menu instead.
    if (!_dataService.Data!.Settings.UseDoubleClick)
    {
      OpenLeftContextMenu();
      e.Handled = true;
    }
  }

  private void Window_MouseMove(object sender, MouseEventArgs e)
  {
    if (e.LeftButton == MouseButtonState.Pressed && _dataService.Data!.Settings.AllowMovement)
    {
      _wasMoved = true;
      // DragMove blocks until the mouse button is released, so the reposition event is published
      // after the window has stopped moving.
      this.DragMove();
      _eventAggregator.Publish(new RepositionWindowEvent(this));
    }
  }

  private double PreviousOpacityValue
  {
    get;
    set;
  }
}

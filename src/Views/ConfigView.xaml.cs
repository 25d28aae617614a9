using wellevia.Events;
using wellevia.Interfaces;

using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace wellevia.Views;

/// <summary>
/// Config view
/// </summary>
public partial class ConfigView : Window
{
  private readonly IEventAggregator _eventAggregator;
  private readonly Guid _subscriber;

  private bool _busyState = false;

  /// <summary>
  /// Constructor
  /// </summary>
  internal ConfigView(IEventAggregator eventAggregator)
  {
    _eventAggregator = eventAggregator;
    _subscriber = _eventAggregator.Subscribe<SetBusyStateEvent>(OnSetBusyStateEvent);
    InitializeComponent();
  }

  /// <summary>
  /// Destructor
  /// </summary>
  ~ConfigView()
  {
  }

  /// <summary>
  /// Handle F1-key for help, F2-key for "busy" animation
  /// </summary>
  /// <param name="e"></param>
  protected override void OnKeyDown(KeyEventArgs e)
  {
    if (e.Key == Key.F1)
    {
      _eventAggregator.Publish(new OpenHelpEvent(((ViewModels.ConfigViewModel)DataContext).SelectedTab.HelpSection));
    }
    if (e.Key == Key.F2)
    {
      _busyState = !_busyState;
      _eventAggregator.Publish(new SetBusyStateEvent(_busyState));
    }
    base.OnKeyDown(e);
  }

  /// <summary>
  /// On view closing
  /// </summary>
  /// <param name="e"></param>
  protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
  {
    _eventAggregator.Unsubscribe(_subscriber);
    base.OnClosing(e);
  }

  private void OnSetBusyStateEvent(SetBusyStateEvent e)
  {
    Storyboard? storyboard = (Storyboard?)TryFindResource("BusyAnimation");
    if (e.IsBusy)
    {
      if (storyboard is not null)
      {
        storyboard.Begin(BusyStackPanel, true);
      }
    }
    else
    {
      storyboard?.Remove(BusyStackPanel);
    }
  }

  /// <summary>
  /// Handle user manual button click
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void OnUserManualButtonClick(object sender, RoutedEventArgs e)
  {
    _eventAggregator.Publish(new OpenHelpEvent(((ViewModels.ConfigViewModel)DataContext).SelectedTab.HelpSection));
  }

  /// <summary>
  /// Handle mimimized button click
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void OnMinimizeButtonClick(object sender, RoutedEventArgs? e)
  {
    this.WindowState = WindowState.Minimized;
  }

  /// <summary>
  /// Handle maximize/restore button click
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void OnMaximizeRestoreButtonClick(object sender, RoutedEventArgs? e)
  {
    this.WindowState = this.WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
  }

  /// <summary>
  /// Handle close button click
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void OnCloseButtonClick(object sender, RoutedEventArgs? e)
  {
    this.Close();
  }
}

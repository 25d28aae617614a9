/*
 * Gives the search view its keyboard and mouse behaviour. Escape clears the search when the box
 * has focus and otherwise returns focus to the box. The Up and Down arrows move focus from the box
 * into the results list, and clicking a result runs it through the view model.
 */
using wellevia.Data;
using wellevia.ViewModels;

using System.Windows.Controls;
using System.Windows.Input;

namespace wellevia.Views;

/// <summary>
/// Interaction logic for FindView.xaml
/// </summary>
public partial class FindView : UserControl
{
  public FindView()
  {
    InitializeComponent();
    this.PreviewKeyDown += OnPreviewKeyDown;
  }

  private void OnPreviewKeyDown(object sender, KeyEventArgs e)
  {
    switch (e.Key)
    {
      case Key.Escape:
        if (SearchBox.IsFocused)
        {
          if (this.DataContext is FindViewModel findViewModel)
          {
            findViewModel.SelectedShortcut = null;
            findViewModel.SearchText = string.Empty;
          }
        }
        else
        {
          SearchBox.Focus();
        }
        break;
      case Key.Up:
      case Key.Down:
        if (SearchBox.IsFocused)
        {
          ResultsListBox.Focus();
          // Focus moves to the selected item's container so arrow keys continue from it. With
          // nothing selected, or no container generated yet, focus stays on the list itself.
          var listBoxItem = (ListBoxItem)ResultsListBox.ItemContainerGenerator.ContainerFromItem(ResultsListBox.SelectedItem);
          if (listBoxItem is null)
            return;
          listBoxItem.Focus();
        }
        break;
      default:
        break;
    }
  }

  private void ListBoxItemMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
  {
    if (ResultsListBox.SelectedItem is Shortcut shortcut)
    {
      if (this.DataContext is FindViewModel findViewModel)
      {
        findViewModel.SelectedShortcut = shortcut;
        findViewModel.ExecuteActionCommand("Execute");
      }
    }
  }
}

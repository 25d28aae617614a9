using System.Windows.Controls;

namespace wellevia.Views;

/// <summary>
/// Interaction logic for ColorSelectorView.xaml
/// </summary>
public partial class ColorSelectorView : UserControl
{
  public ColorSelectorView()
  {
    // Builds the XAML-defined content; named elements exist only after this call.
    InitializeComponent();
  }
}

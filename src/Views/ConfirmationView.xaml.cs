using System.Windows.Controls;

namespace wellevia.Views;

/// <summary>
/// Interaction logic for ConfirmationView.xaml
/// </summary>
public partial class ConfirmationView : UserControl
{
  public ConfirmationView()
  {
    // Builds the XAML-defined content; named elements exist only after this call.
    InitializeComponent();
  }
}

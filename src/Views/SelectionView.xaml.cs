using System.Windows.Controls;

namespace wellevia.Views
{
    /// <summary>
    /// Interaction logic for SelectionView.xaml
    /// </summary>
    public partial class SelectionView : UserControl
    {
        /// <summary>
        /// Only builds the visual tree declared in SelectionView.xaml.
        /// </summary>
        public SelectionView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the updates view that only loads its XAML-defined components.
 */
using System.Windows.Controls;

namespace wellevia.Views
{
    public partial class UpdatesView
    {
        public UpdatesView()
        {
            InitializeComponent();
        }
    }
}

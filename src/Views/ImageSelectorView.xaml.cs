/*
 * Code-behind for a user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace wellevia.Views
{
    public partial class ImageSelectorView : UserControl
    {
        public ImageSelectorView()
        {
            InitializeComponent();
        }
    }
}

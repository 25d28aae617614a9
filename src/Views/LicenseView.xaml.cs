using System.Windows.Controls;

namespace wellevia.Views
{
    /// <summary>
    /// Interaction logic for LicenseView.xaml
    /// </summary>
    public partial class LicenseView : UserControl
    {
        /// <summary>
        /// Only builds the visual tree declared in LicenseView.xaml.
        /// </summary>
        public LicenseView()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;

namespace wellevia.Views
{
    /// <summary>
    /// Interaction logic for MessageView.xaml
    /// </summary>
    public partial class MessageView : UserControl
    {
        /// <summary>
        /// Only builds the visual tree declared in MessageView.xaml.
        /// </summary>
        public MessageView()
        {
            InitializeComponent();
        }
    }
}

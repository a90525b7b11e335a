using System.Windows;
using System.Windows.Controls;

namespace GmadExtractor
{
    /// <summary>
    /// Interaction logic for Working.xaml
    /// </summary>
    public partial class Working : Window
    {
        /// <summary>
        /// Only loads the layout; the named labels and progress bars start empty.
        /// </summary>
        public Working()
        {
            InitializeComponent();
        }
    }
}

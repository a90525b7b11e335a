/*
 * Shows an About dialog whose title and product line come from the WinForms Application product
 * name and version.
 */
using System.Windows;
using System.Windows.Controls;

namespace GmadExtractor
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            this.Title = "About " + System.Windows.Forms.Application.ProductName;

            productName.Text = System.Windows.Forms.Application.ProductName + " v" + System.Windows.Forms.Application.ProductVersion;
        }

        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

/*
 * Dialog that shows an addon's name, author and description from a GmadArchive, with links in the
 * description made clickable by RichTextBoxHelper.
 */
using System.Windows;
using System.Windows.Controls;
using Morten.Gmod.Gmad;

namespace GmadExtractor
{
    /// <summary>
    /// Interaction logic for AddonInformation.xaml
    /// </summary>
    public partial class AddonInformation : Window
    {
        public AddonInformation()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so InitializeComponent creates the named
        /// controls before they are filled.
        /// </summary>
        public AddonInformation(GmadArchive archive)
            : this()
        {
            this.Title = "About " + archive.Name;

            addonName.Text = "Addon: " + archive.Name;
            addonAuthor.Text = "Author: " + archive.Author;

            RichTextBoxHelper.SetRichTextBoxTextWithHyperlinks(addonDescription, archive.Description);
        }

        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window, which WPF allows only when it was opened
            // with ShowDialog.
            this.DialogResult = true;
        }
    }
}

/*
 * Lets the user pick one GMAD addon archive from a list. The list is filled with the *.gma files
 * found under a folder, each opened with GmadArchive to read its name, author and description, and
 * the browse button can add more files. Each entry is an EasySelectItem in the addons list, and
 * selecting one shows its full description with clickable links. The caller shows the window as a
 * dialog and, after a true DialogResult, reads FileName, which is null when nothing is selected or
 * the chosen entry could not be read.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Morten.Gmod.Gmad;

namespace GmadExtractor
{
    /// <summary>
    /// Interaction logic for EasySelect.xaml
    /// </summary>
    public partial class EasySelect : Window
    {
        /// <summary>
        /// A null or missing folder leaves the list empty, so the user can still browse for a file.
        /// </summary>
        public EasySelect(string folder) : this()
        {
            if (folder != null && Directory.Exists(folder))
            {
                LoadAddonsFromFolder(folder);
            }
        }

        public EasySelect()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Path of the chosen archive for the caller; null when nothing is selected, and also when
        /// the selected entry failed to load, since those entries store no path.
        /// </summary>
        internal string FileName
        {
            get
            {
                EasySelectItem item = this.SelectedItem;

                if (item == null)
                {
                    return null;
                }

                return item.FileName;
            }
        }

        private EasySelectItem SelectedItem
        {
            get
            {
                return (EasySelectItem)addons.SelectedValue;
            }
        }

        private void LoadAddonsFromFolder(string folder)
        {
            // Searches every subfolder but only for the .gma extension, while the browse dialog
            // also accepts .gm.
            string[] files = Directory.GetFiles(folder, "*.gma", SearchOption.AllDirectories);

            foreach (var file in files)
            {
                AddItemFromFileName(file);
            }
        }

        /// <summary>
        /// Opens the archive just to read its metadata; a file that fails to parse is still listed
        /// but marked so it cannot be returned as a selection.
        /// </summary>
        private void AddItemFromFileName(string file)
        {
            EasySelectItem item = new EasySelectItem();
            item.FileName = file;

            // Read in the archive's metainfo
            try
            {
                GmadArchive archive = new GmadArchive(file);

                item.Name = archive.Name;
                item.Author = archive.Author;
                item.Description = archive.Description;
            }
            catch (Exception)
            {
                // Clearing the path is what makes FileName return null for this entry; the name
                // falls back to the bare file name, e.g. addons\cars.gma shows as cars.gma.
                item.FileName = null;
                item.Name = System.IO.Path.GetFileName(file);
                item.Description = "This file is invalid, and could not be read.";
                item.Author = "Unknown";
            }

            addons.Items.Add(item);
        }

        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog and tells the caller whether to read
            // FileName.
            this.DialogResult = false;
        }

        private void OnSelectButtonClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void OnAddonsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nothing is selected when the selection is cleared; the description is then emptied.
            string description = this.SelectedItem == null ? string.Empty : this.SelectedItem.Description;

            // Renders any links in the description as blue hyperlinks that open on double-click.
            RichTextBoxHelper.SetRichTextBoxTextWithHyperlinks(fullDescription, description);
        }

        private void OnBrowseButtonClick(object sender, RoutedEventArgs e)
        {
            // Show an open file dialog so the user can locate an addon
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.Title = "Choose GMAD archive...";
            ofd.Filter = "GMAD archives (*.gma;*.gm)|*.gma;*.gm|All files (*.*)|*.*";

            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Open the specified addon to read the addon's meta-info.

                try
                {
                    // Parsed here to validate the file first; an unreadable file goes to the catch
                    // and is not added, unlike unreadable files found by the folder scan.
                    GmadArchive archive = new GmadArchive(ofd.FileName);

                    // Duplicates are matched by file name without extension, so cars.gma in two
                    // different folders counts as the same addon; failed entries have a null Id
                    // and never match.
                    string id = System.IO.Path.GetFileNameWithoutExtension(ofd.FileName);

                    for (int i = 0; i < addons.Items.Count; i++)
                    {
                        EasySelectItem item = (EasySelectItem)addons.Items[i];

                        // If the file is already in the list, tell the user and return
                        if (item.Id == id)
                        {
                            MessageBox.Show("This archive is already in the list as \"" + item.Name + "\".", "Already in the list!", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                            return;
                        }
                    }

                    // If we reach this part in the method, add the item to the select list
                    this.AddItemFromFileName(ofd.FileName);
                }
                catch (Exception)
                {
                    MessageBox.Show("The specified archive is invalid.", "Error!", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// A left double-click anywhere in the list confirms the dialog like the Select button; if
        /// no entry is selected yet, the caller gets a null FileName.
        /// </summary>
        private void Addons_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (e.ClickCount == 2)
                {
                    OnSelectButtonClick(sender, e);
                }
            }
        }
    }

    /// <summary>
    /// This class will be used to represent an addon item in the EasySelect window's ListView.
    /// This is required, since we use the Name and SimpleDescription properties in the ItemTemplate bindings,
    /// and since the EasySelect window also supports manually browsing for GMAD files.
    /// </summary>
    internal class EasySelectItem : INotifyPropertyChanged
    {
        private string fileName;
        private string name;
        private string author;
        private string description;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// File name without folder or extension, e.g. addons\cars.gma gives cars; null when
        /// FileName is null.
        /// </summary>
        public string Id
        {
            get
            {
                return System.IO.Path.GetFileNameWithoutExtension(FileName);
            }
        }

        public string FileName
        {
            get
            {
                return this.fileName;
            }
            set
            {
                this.fileName = value;

                RaisePropertyChangedEvent("FileName");
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;

                RaisePropertyChangedEvent("Name");
            }
        }

        public string Author
        {
            get
            {
                return this.author;
            }
            set
            {
                this.author = value;

                RaisePropertyChangedEvent("Author");
            }
        }

        public string Description
        {
            get
            {
                return this.description;
            }
            set
            {
                this.description = value;

                RaisePropertyChangedEvent("Description");
            }
        }

        /// <summary>
        /// Short one-line form for the list: line breaks become spaces and the text is cut at the
        /// first period, e.g. "Adds cars.\r\nDrive them." gives "Adds cars..."; text with no period
        /// is returned whole.
        /// </summary>
        public string SimpleDescription
        {
            get
            {
                string simpleDescription = this.Description.Replace(Environment.NewLine, " ");

                if (!simpleDescription.Contains("."))
                {
                    return simpleDescription;
                }
                else
                {
                    simpleDescription = simpleDescription.Substring(0, simpleDescription.IndexOf(".")) + "...";
                }

                return simpleDescription;
            }
        }

        /// <summary>
        /// Setters call this after storing the value so bindings refresh with the new text.
        /// </summary>
        private void RaisePropertyChangedEvent(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

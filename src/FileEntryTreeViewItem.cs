/*
 * Tree node that wraps a FileEntry and picks its icon. A node with no file is either the root,
 * shown with the application icon, or a folder. A file node gets an icon chosen by its extension.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using Morten.Gmod.Gmad;

namespace GmadExtractor
{
    public class FileEntryTreeViewItem : TreeViewItem, INotifyPropertyChanged
    {
        #region Fields
        private FileEntry file;
        private bool isRoot;
        #endregion Fields

        #region Init
        /// <summary>
        /// Ordinary file or folder node, never the root.
        /// </summary>
        internal FileEntryTreeViewItem(FileEntry file) : this(file, false)
        {

        }

        /// <summary>
        /// isRoot only matters when file is null, where it chooses the application icon over the
        /// folder icon.
        /// </summary>
        internal FileEntryTreeViewItem(FileEntry file, bool isRoot)
        {
            this.file = file;
            this.isRoot = isRoot;
        }
        #endregion Init

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion Events

        #region Props
        public FileEntry File 
        {
            get
            {
                return this.file;
            }

            private set
            {
                this.file = value; 
            }
        }
        /// <summary>
        /// Builds a new ImageSource from the bundled Images resources on each read instead of
        /// caching it.
        /// </summary>
        public ImageSource Image 
        {
            get
            {
                if (this.file == null)
                {
                    return ImageHelper.CreateImageSourceFromResource(this.isRoot ? "gmadextractor_icon.ico" : "folder.ico");
                }

                // Lowercasing makes the match case-insensitive, e.g. Init.LUA gives .lua and
                // script.ico; a name with no extension gives an empty string.
                string ext = Path.GetExtension(this.file.Name).ToLower();
                // Any extension not listed below keeps this fallback icon.
                string filename = "delete.ico";

                switch (ext)
                {
                    case ".lua": filename = "script.ico"; break;
                    case ".wav": case ".mp3": case ".ogg": filename = "sound.ico"; break;
                    case ".bsp": filename = "map.ico"; break;
                    case ".png": case ".bmp": case ".jpg": case ".jpeg": case ".tga": case ".gif": filename = "picture.ico"; break;
                    case ".txt": filename = "page_white_text.ico"; break;
                    case ".cfg": filename = "cog.ico"; break;
                    case ".dll": filename = "book.ico"; break;
                    case ".exe": filename = "application_form.ico"; break;
                    case ".vmt": case ".vtf": filename = "brick.ico"; break;
                    
                }
                    
                return ImageHelper.CreateImageSourceFromResource(filename);
            }
        }
        #endregion Props

        #region Methods
        private void RaisePropertyChangedEvent(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion Methods
    }
}

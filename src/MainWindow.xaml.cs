/*
 * Lets the user pick an addon archive, loads it into a GmadArchive held in currentArchive, and
 * fills the filesInArchive tree from the archive's file entries on a background thread that hands
 * every tree change to the dispatcher. From there the user can extract the whole archive to a
 * folder, with a Working window showing per-file and overall progress and an addon.txt written on
 * success. Single entries can be previewed, extracted, expanded or collapsed from the context
 * menu. Tree items carry their FileEntry, which is null for folders and the root, and that is how
 * the context menu and preview tell files from folders. The buttons that need an archive are
 * enabled when one loads and disabled when it is closed.
 */
using Morten.Gmod.Gmad;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

using WinForms = System.Windows.Forms;

namespace GmadExtractor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The open archive: null until a file loads and again after it is closed. Extraction and
        /// the addon-information dialog read it, and the buttons for those are only enabled while
        /// it is set.
        /// </summary>
        private GmadArchive currentArchive;

        public MainWindow()
        {
            this.InitializeComponent();

            // With no suffix the title is just the product name.
            UpdateWindowTitle();
        }

        private static void ShowInfo(string message)
        {
            MessageBox.Show(message, "Success!", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        private static void ShowError(string message)
        {
            MessageBox.Show(message, "Error!", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        
        /// <summary>
        /// Collapses the item and, recursively, every descendant that has children; leaf items are
        /// not visited because they have nothing to expand. The foreach casts each child to
        /// TreeViewItem, so the tree must hold only TreeViewItem objects.
        /// </summary>
        private static void CollapseRecursive(TreeViewItem item)
        {
            if (item.IsExpanded) item.IsExpanded = false;
            if (item.Items.Count > 0)
            {
                foreach (TreeViewItem subItem in item.Items)
                {
                    if (subItem.Items.Count > 0) CollapseRecursive(subItem);
                }
            }
        }

        /// <summary>
        /// The suffix is appended to the product name, so " - [x.gma]" gives "Name - [x.gma]"; null
        /// gives the product name alone.
        /// </summary>
        private void UpdateWindowTitle(string extra = null)
        {
            this.Title = System.Windows.Forms.Application.ProductName + (extra ?? string.Empty);
        }

        private void OnOpenArchiveButtonClick(object sender, RoutedEventArgs e)
        {
            // gmodDir is only a starting folder for the picker; file stays null unless the dialog
            // returns true.
            string file = null, gmodDir = null;
            //Try to get Steam main folder
            try
            {
                // Each nested key is opened only if its parent was found, so a missing key leaves
                // gmodDir null instead of throwing.
                using (RegistryKey software = Registry.CurrentUser.OpenSubKey("SOFTWARE"))
                using (RegistryKey valve = (software != null) ? software.OpenSubKey("Valve") : null)
                using (RegistryKey steam = (valve != null) ? valve.OpenSubKey("Steam") : null)
                    if (steam != null) gmodDir = (string)steam.GetValue("SteamPath");
                if (gmodDir != null)
                {
                    // Forward slashes in the stored path are turned into backslashes before
                    // steamapps is appended.
                    gmodDir = Path.Combine(gmodDir.Replace("/", "\\"), "steamapps");
                    // The first subfolder whose name is not one of the four excluded ones is
                    // taken, and the addons path is built under it; if none qualifies, gmodDir
                    // stays at the steamapps folder itself.
                    foreach (string folder in Directory.GetDirectories(gmodDir))
                    {
                        string name = Path.GetFileName(folder);
                        if (name != "common" && name != "downloading" && name != "sourcemods" && name != "temp")
                        {
                            gmodDir = Path.Combine(folder, @"garrysmod\garrysmod\addons");
                            break;
                        }
                    }
                }
            }
            catch (Exception) { }

            // Any failure in the lookup above is swallowed, and a path that doesn't exist is
            // dropped here, so EasySelect gets either a real folder or null.
            if (!Directory.Exists(gmodDir)) gmodDir = null;
            
            EasySelect es = new EasySelect(gmodDir);
            bool? result = es.ShowDialog();
            if (result == true)
            {
                file = es.FileName;
            }

            if (file == null) return;

            if (!File.Exists(file))
            {
                ShowError("The specified file does not exist.");
                return;
            }

            // The tree is cleared before the archive is built, so a failed load leaves the tree
            // empty while currentArchive and the buttons keep their earlier state.
            filesInArchive.Items.Clear();
            try
            {
                currentArchive = new GmadArchive(file);
                closeArchiveButton.IsEnabled = true;
                extractButton.IsEnabled = true;
                aboutAddonButton.IsEnabled = true;
                UpdateWindowTitle(" - [" + currentArchive.FileName + "]");
            }
            catch (Exception ex)
            {
                ShowError("Failed to read archive! " + ex.Message);
                return;
            }

            // The null entry makes the root act as a folder in the context menu.
            FileEntryTreeViewItem rootItem = new FileEntryTreeViewItem(null, true);
            // The root gets a fixed Name and the archive's file name as its header; it is placed
            // in the tree only after population.
            rootItem.Name = "ROOT";
            rootItem.Header = Path.GetFileName(currentArchive.FileName);

            // The Working window only shows a message here, so both progress bars are hidden;
            // disabling the main window blocks other actions until the worker finishes.
            Working working = new Working();
            working.Title = "Reading archive";
            working.info.Content = "Reading archive, please wait...";
            working.status.Content = "This may take a few seconds based on the size of the archive.";
            working.overallProgress.Visibility = Visibility.Collapsed;
            working.currentProgress.Visibility = Visibility.Collapsed;
            working.Show();
            working.Owner = this;
            this.IsEnabled = false;

            // The worker builds the tree, then back on the UI thread re-enables the window and
            // closes the Working window.
            new Thread(delegate()
            {
                PopulateTreeViewWithFileEntries(filesInArchive, currentArchive.Files, rootItem);
                this.Dispatcher.Invoke((Action)delegate()
                {
                    this.IsEnabled = true;
                    working.Close();
                });
            }).Start();
        }

        /// <summary>
        /// Turns the flat, slash-separated entry names into nested tree items, creating each folder
        /// once and reusing it for later entries; if rootItem is given, all top-level items are
        /// moved under it at the end.
        /// </summary>
        private void PopulateTreeViewWithFileEntries(TreeView treeView, FileEntry[] fileEntries, TreeViewItem rootItem = null)
        {
            // lastNode is the parent for the next path segment; it is reset to null at each
            // top-level segment so new top-level items go straight into treeView.Items.
            TreeViewItem lastNode = null;
            string subPathAgg;
            foreach (FileEntry fileEntry in fileEntries)
            {
                // Each entry is handled in its own Invoke, so the UI thread can process other
                // messages between entries while the worker waits for each one.
                this.Dispatcher.Invoke((Action)delegate()
                {
                    subPathAgg = string.Empty;
                    foreach (string path in fileEntry.Name.Split(new char[] { '/' }))
                    {
                        // Keys are cumulative paths with a trailing backslash, e.g.
                        // "lua/autorun/init.lua" yields "lua\", "lua\autorun\" and
                        // "lua\autorun\init.lua\", so a folder and a file of the same name never
                        // share a key.
                        subPathAgg += path + '\\';
                        // The search walks the whole tree, so every segment of every entry costs
                        // time in proportion to the current tree size.
                        TreeViewItem[] existingItem = this.FindTreeViewItem(treeView.Items, subPathAgg, true);
                        if (existingItem.Length == 0)
                        {
                            // A one-segment key such as "lua\" splits into "lua" and an empty
                            // string, length 2, marking a top-level item.
                            if (subPathAgg.Split('\\').Length == 2)
                            {
                                lastNode = null;
                            }
                            FileEntry fe =null;
                            // Only the last segment carries the FileEntry: for
                            // "lua/autorun/init.lua", "lua\autorun\init.lua\" trimmed equals the
                            // converted name, while "lua\" and "lua\autorun\" get null and act as
                            // folders.
                            if (subPathAgg.Trim('\\') == fileEntry.Name.Replace('/', '\\')) {
                               fe = fileEntry;
                            }
                            if (lastNode == null)
                            {
                                lastNode = this.AddFileEntryTreeViewItem(treeView.Items, subPathAgg, fe, path);
                            }
                            else
                            {
                            lastNode = this.AddFileEntryTreeViewItem(lastNode.Items, subPathAgg, fe, path);
                            }
                        }
                        else
                        {
                            // An existing item becomes the parent for the next segment, so files
                            // in the same folder share one folder node.
                            lastNode = existingItem[0];
                        }
                    }
                });
            }
            // The root is added only after population, so the key searches above never had to look
            // inside it.
            if (rootItem != null)
            {
                // Root Item comes after the rest
                this.Dispatcher.Invoke((Action)delegate()
                {
                    // The top-level items are copied first because the collection can't be changed
                    // while it is being enumerated, and they are cleared from the tree before
                    // being added to the root since a WPF element can have only one logical
                    // parent.
                    List<TreeViewItem> items = new List<TreeViewItem>();
                    foreach (TreeViewItem item in treeView.Items)
                    {
                        items.Add(item);
                    }
                    treeView.Items.Clear();
                    treeView.Items.Add(rootItem);
                    foreach (TreeViewItem item in items)
                    {
                        rootItem.Items.Add(item);
                    }
                    rootItem.IsExpanded = true;
                });
            }
        }
        /// <summary>
        /// Tag holds the cumulative key that FindTreeViewItem matches against; header is the single
        /// path segment shown to the user.
        /// </summary>
        private FileEntryTreeViewItem AddFileEntryTreeViewItem(
            ItemCollection collection, string key, FileEntry fileEntry, string header)
        {
            FileEntryTreeViewItem item = new FileEntryTreeViewItem(fileEntry);
            item.Tag = key;
            item.Header = header;
            collection.Add(item);
            return item;
        }
        /// <summary>
        /// Returns every item whose Tag string equals key, in depth-first order, descending into
        /// all children when children is true; callers use only the first match.
        /// </summary>
        private TreeViewItem[] FindTreeViewItem(ItemCollection collection, string key, bool children)
        {
            List<TreeViewItem> items = new List<TreeViewItem>();
            foreach (TreeViewItem item in collection)
            {
                if (item.Tag != null && item.Tag.ToString() == key)
                    items.Add(item);
                if (children && item.Items.Count > 0)
                    items.AddRange(this.FindTreeViewItem(item.Items, key, children));
            }
            return items.ToArray();
        }
        
        /// <summary>
        /// Asks for an output folder, then extracts the whole archive on a worker thread while the
        /// Working window reports progress through three archive events.
        /// </summary>
        private void OnExtractButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                string inputFile = currentArchive.FileName;
                if (!File.Exists(inputFile))
                {
                    ShowError("The specified file does not exist.");
                    return;
                }

                string outputFolder = null;
                // The Extras dialog is used when it reports support, otherwise the WinForms
                // dialog; cancelling either returns without changes.
                if (GmadExtractor.Extras.FolderBrowserDialog.IsSupported)
                {
                    GmadExtractor.Extras.FolderBrowserDialog dialog = new GmadExtractor.Extras.FolderBrowserDialog();
                    dialog.IsDescriptionTitle = true;
                    dialog.Description = "Where do you want to extract to?";
                    dialog.ShowNewFolderButton = true;
                    if (dialog.ShowDialog() != true) return;
                    outputFolder = dialog.SelectedPath;
                }
                else
                {
                    WinForms.FolderBrowserDialog dialog = new WinForms.FolderBrowserDialog();
                    dialog.Description = "Where do you want to extract to?";
                    dialog.ShowNewFolderButton = true;
                    if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;
                    outputFolder = dialog.SelectedPath;
                }
                
                if (!Directory.Exists(outputFolder))
                {
                    ShowError("The specified output folder does not exist.");
                    return;
                }
                
                Working extractingWindow = new Working();
                extractingWindow.Title = "Extracting " + currentArchive.Name;
                extractingWindow.info.Content = "Please wait while the files are extracted...";
                // The overall bar counts files: its maximum is the file count and the extracted
                // handler adds one per file.
                extractingWindow.overallProgress.Maximum = currentArchive.Files.Length;

                // Tracks the current-file bar's visibility so it is only changed when needed;
                // starting at true means the first small file hides it.
                bool currentProgressVisible = true;

                EventHandler<FileEventArgs> extracting = delegate(object sender2, FileEventArgs e2)
                {
                    this.Dispatcher.Invoke((Action)delegate()
                    {
                        extractingWindow.status.Content = "Extracting: " + e2.File.Name;

                        // The threshold is 100 KiB, 102400 bytes, the same value given to
                        // ExtractionProgressMinimumFileSize below; a 200 KB file shows the bar, a
                        // 50 KB file hides it.
                        if (e2.File.Size > 1024 * 100)
                        {
                            if (!currentProgressVisible)
                            {
                                extractingWindow.currentProgress.Visibility = Visibility.Visible;
                                currentProgressVisible = true;
                            }
                        }
                        else
                        {
                            if (currentProgressVisible)
                            {
                                extractingWindow.currentProgress.Visibility = Visibility.Hidden;
                                currentProgressVisible = false;
                            }
                        }
                    });
                };
                // Progress values are only applied for files at or above the threshold, where the
                // bar can be visible.
                EventHandler<FileProgressEventArgs> progress = delegate(object sender2, FileProgressEventArgs e2)
                {
                    this.Dispatcher.Invoke((Action)delegate()
                    {
                        if (e2.File.Size >= 1024 * 100)
                        {
                            extractingWindow.currentProgress.Value = e2.Progress;
                        }
                    });
                };
                EventHandler<FileEventArgs> extracted = delegate(object sender2, FileEventArgs e2)
                {
                    this.Dispatcher.Invoke((Action)delegate()
                    {
                        extractingWindow.overallProgress.Value += 1;
                    });
                };

                // The main window stays disabled until the worker finishes, so no second
                // extraction or archive change can start meanwhile.
                this.IsEnabled = false;
                extractingWindow.Show();
                
                bool wasCancelled = false;
                // Closing the progress window, by the user or at the end of the thread, cancels
                // the extraction; the worker reads wasCancelled to skip writing addon.txt, and a
                // failed extraction sets it too.
                extractingWindow.Closed += delegate(object sender2, EventArgs e2)
                {
                    this.Dispatcher.Invoke((Action)delegate()
                    {
                        wasCancelled = true;
                        // Runs on the UI thread, so the flag and the cancel request are set
                        // together with the window close.
                        currentArchive.CancelExtraction();
                    });
                };

                extractingWindow.Owner = this;

                // Handlers are added before Extract and removed after it, on success and on
                // failure, so a later extraction of the same archive does not fire this run's
                // handlers.
                new Thread(delegate()
                {
                    try
                    {
                        currentArchive.FileExtracted += extracted;
                        currentArchive.FileExtracting += extracting;
                        currentArchive.ExtractionProgress += progress;
                        // Matches the 100 KiB threshold used by the progress handlers.
                        currentArchive.ExtractionProgressMinimumFileSize = 1024 * 100;
                        currentArchive.Extract(outputFolder);
                        currentArchive.ExtractionProgress -= progress;
                        currentArchive.FileExtracting -= extracting;
                        currentArchive.FileExtracted -= extracted;
                    }
                    catch (Exception ex)
                    {
                        // A failed extraction counts as cancelled so no addon.txt is written, and
                        // the error is shown on the UI thread.
                        wasCancelled = true;
                        currentArchive.ExtractionProgress -= progress;
                        currentArchive.FileExtracting -= extracting;
                        currentArchive.FileExtracted -= extracted;
                        this.Dispatcher.Invoke((Action)delegate()
                        {
                            ShowError("The specified archive is invalid or unsupported." + Environment.NewLine + Environment.NewLine + ex.Message);
                        });
                    }

                    this.Dispatcher.Invoke((Action)delegate()
                    {
                        this.IsEnabled = true;
                    });

                    // The window is still open at this point, so wasCancelled is true only if the
                    // user closed it or the extraction failed.
                    if (!wasCancelled)
                    {
                        string addonTxt = "// Extracted with SampleAuthor's GMAD Extractor";
                        addonTxt += Environment.NewLine + "\"AddonInfo\"";
                        addonTxt += Environment.NewLine + "{";
                        addonTxt += Environment.NewLine + "\t\"name\" \"" + currentArchive.Name + "\"";
                        addonTxt += Environment.NewLine + "\t\"author_name\" \"" + currentArchive.Author + "\"";
                        // Line breaks in the description become spaces so the info value stays on
                        // one line; CRLF is replaced first so "a\r\nb" gives "a b" rather than two
                        // spaces.
                        addonTxt += Environment.NewLine + "\t\"info\" \"" + currentArchive.Description.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\n', ' ') + "\"";
                        addonTxt += Environment.NewLine + "}";
                        File.WriteAllText(Path.Combine(outputFolder, "addon.txt"), addonTxt);
                        this.Dispatcher.Invoke((Action)delegate()
                        {
                            // The progress window is hidden before the message box so it does not
                            // stay in front of it; Close below still runs on every path and raises
                            // Closed.
                            extractingWindow.Hide();
                            ShowInfo("Addon extracted successfully!");
                        });
                    }

                    this.Dispatcher.Invoke((Action)delegate()
                    {
                        extractingWindow.Close();
                    });

                }).Start();
            }
            catch (Exception ex)
            {
                // Only failures during setup on the UI thread reach here; the worker catches its
                // own exceptions.
                ShowError("Failed to extract! " + ex.Message);
            }
        }
        
        /// <summary>
        /// A double-click previews the selection only when the left button is down and an item is
        /// selected.
        /// </summary>
        private void FilesInArchive_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (filesInArchive.SelectedItem == null) return;
            this.PreviewSelectedFile();
        }
        private void PreviewSelectedFile()
        {
            // A null File marks a folder or the root, which have nothing to preview.
            FileEntry file = ((FileEntryTreeViewItem)filesInArchive.SelectedItem).File;
            if (file == null) return;

            string tempFile = null;
            // The extension is lower-cased so ".LUA" and ".lua" take the same case.
            string ext = Path.GetExtension(file.Name).ToLower();
            switch (ext)
            {
                case ".exe":
                    ShowError("For security reasons, I will not execute these types of files directly. If you want to run that file, please extract it, then run it manually.");
                    break;

                case ".txt":
                case ".lua":
                    // GetTempFileName creates an empty temp file, which the entry is written into
                    // before being opened in Notepad.
                    tempFile = Path.GetTempFileName();
                    file.Extract(tempFile);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", tempFile));
                    break;
                    
                case ".wav":
                    tempFile = Path.GetTempFileName();
                    file.Extract(tempFile);
                    // The entry is written to a temp file and played from there.
                    using (System.Media.SoundPlayer player = new System.Media.SoundPlayer(tempFile))
                        player.Play();
                    break;

                case ".png":
                case ".bmp":
                case ".jpg":
                case ".gif":
                    tempFile = Path.GetTempFileName();
                    // Arguments are evaluated left to right, so Move gets the old name and then
                    // the new one, e.g. "tmp1A.tmp" is renamed to "tmp1A.png"; the real extension
                    // lets the shell open the file with its associated viewer.
                    File.Move(tempFile, tempFile = Path.ChangeExtension(tempFile, ext));
                    file.Extract(tempFile);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempFile));
                    break;

                default:
                    ShowError("Sorry. This file type is not supported for previewing.");
                    break;
            }
        }
        private void OnPreviewFileClick(object sender, RoutedEventArgs e)
        {
            if (filesInArchive.SelectedItem == null) return;
            this.PreviewSelectedFile();
        }
        
        /// <summary>
        /// Saves one selected file entry to a path the user chooses; folders and the root have a
        /// null File and are ignored.
        /// </summary>
        private void OnExtractFileClick(object sender, RoutedEventArgs e)
        {
            if (filesInArchive.SelectedItem == null) return;

            FileEntry file = ((FileEntryTreeViewItem)filesInArchive.SelectedItem).File;
            if (file == null) return;

            WinForms.SaveFileDialog dialog = new WinForms.SaveFileDialog();
            dialog.Title = "Extract " + Path.GetFileName(file.Name) + "...";
            // The extension loses its dot and is upper-cased, so "init.lua" gives the filter "LUA
            // files|*.lua|All files (*.*)|*.*".
            string ext = Path.GetExtension(file.Name).ToUpper().TrimStart('.');
            dialog.Filter = ext.ToUpper() + " files|*." + ext.ToLower() + "|All files (*.*)|*.*";
            dialog.FileName = Path.GetFileName(file.Name);
            if (dialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                try
                {
                    file.Extract(dialog.FileName);
                    ShowInfo(Path.GetFileName(file.Name) + " extracted successfully as " + dialog.FileName + "!");
                }
                catch (Exception ex)
                {
                    ShowError("Failed to extract " + Path.GetFileName(file.Name) + "! " + ex.Message);
                }
            }
        }

        private void OnAboutAddonButtonClick(object sender, RoutedEventArgs e)
        {
            // Returns when no archive is open, since the dialog is built from it.
            if (currentArchive == null) return;

            AddonInformation info = new AddonInformation(currentArchive);
            info.ShowDialog();
        }
        private void OnAboutButtonClick(object sender, RoutedEventArgs e)
        {
            AboutWindow about = new AboutWindow();
            about.ShowDialog();
        }
        private void OnExitButtonClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Resets the window to its no-archive state: empty tree, archive buttons disabled, plain
        /// title.
        /// </summary>
        private void OnCloseArchiveButtonClick(object sender, RoutedEventArgs e)
        {
            this.filesInArchive.Items.Clear();
            this.closeArchiveButton.IsEnabled = false;
            this.extractButton.IsEnabled = false;
            this.aboutAddonButton.IsEnabled = false;
            this.currentArchive = null;
            UpdateWindowTitle();
        }

        /// <summary>
        /// With nothing selected every item is disabled; otherwise files get preview and extract,
        /// while folders and the root get expand and collapse.
        /// </summary>
        private void OnContextMenuOpened(object sender, RoutedEventArgs e)
        {
            if (filesInArchive.SelectedItem == null)
            {
                previewFile.IsEnabled = false;
                extractFile.IsEnabled = false;
                expandTree.IsEnabled = false;
                collapseTree.IsEnabled = false;
                return;
            }
            FileEntry file = ((FileEntryTreeViewItem)filesInArchive.SelectedItem).File;
            previewFile.IsEnabled = (file != null);
            extractFile.IsEnabled = (file != null);
            expandTree.IsEnabled = (file == null);
            collapseTree.IsEnabled = (file == null);
        }
        void OnFilesInArchiveMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // We need to make sure the item that is clicked on (event source) is selected and not just the "root" treeview.
            TreeViewItem treeViewItem = e.Source as TreeViewItem;
            if (treeViewItem != null)
            {
                treeViewItem.IsSelected = true;
            }
        }

        private void OnExpandDirectoryClick(object sender, RoutedEventArgs e)
        {
            FileEntryTreeViewItem item = filesInArchive.SelectedItem as FileEntryTreeViewItem;
            if (item == null) return;
            // ExpandSubtree opens the item and all of its descendants.
            item.ExpandSubtree();
        }
        private void OnCollapseDirectoryClick(object sender, RoutedEventArgs e)
        {
            FileEntryTreeViewItem item = filesInArchive.SelectedItem as FileEntryTreeViewItem;
            if (item == null) return;
            // Collapses the item and every descendant that has children.
            CollapseRecursive(item);
        }
    }
}

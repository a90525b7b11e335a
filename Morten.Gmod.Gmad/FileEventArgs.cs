using System;

namespace Morten.Gmod.Gmad
{
    /// <summary>
    /// Setting Cancel while a file is being extracted skips that file.
    /// </summary>
    public class FileEventArgs : EventArgs
    {
        public FileEventArgs(FileEntry file)
        {
            this.File = file;
        }

        public FileEntry File { get; private set; }
        public bool Cancel { get; set; }
    }
}

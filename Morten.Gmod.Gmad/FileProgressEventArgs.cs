using System;

namespace Morten.Gmod.Gmad
{
    /// <summary>
    /// Progress is the part of File written so far, in percent from 0 to 100.
    /// </summary>
    public class FileProgressEventArgs : EventArgs
    {
        public FileProgressEventArgs(FileEntry file, int progress)
        {
            this.File = file;
            this.Progress = progress;
        }

        public FileEntry File { get; private set; }
        public int Progress { get; private set; }
    }
}

using System;
using System.IO;

namespace Morten.Gmod.Gmad
{
    /// <summary>
    /// A file in a GMAD archive. Name is its path as stored, with '/' separators.
    /// </summary>
    public class FileEntry
    {
        #region Fields
        private GmadArchive archive;
        private long offset;
        #endregion Fields

        #region Init
        internal FileEntry(GmadArchive archive, string name, long size, long offset)
        {
            this.archive = archive;
            this.Name = name;
            this.Size = size;
            this.offset = offset;
        }
        #endregion Init

        #region Props
        public string Name { get; private set; }
        public long Size { get; private set; }
        #endregion Props

        #region Methods
        /// <summary>
        /// Writes this file alone to the given path, replacing any file there.
        /// </summary>
        public void Extract(string path)
        {
            using (FileStream archive = File.OpenRead(this.archive.FileName))
            {
                this.Extract(archive, path, null);
            }
        }

        /// <summary>
        /// Progress, if given, gets the percentage written after each block.
        /// </summary>
        internal void Extract(Stream archive, string path, Action<int> progress)
        {
            archive.Position = this.archive.DataOffset + this.offset;
            byte[] buffer = new byte[81920];
            long written = 0;

            using (FileStream output = File.Create(path))
            {
                while (written < this.Size)
                {
                    int read = archive.Read(buffer, 0, (int)Math.Min(buffer.Length, this.Size - written));
                    if (read == 0)
                    {
                        throw new EndOfStreamException("The archive ends inside " + this.Name + ".");
                    }

                    output.Write(buffer, 0, read);
                    written += read;

                    if (progress != null)
                    {
                        progress((int)(written * 100 / this.Size));
                    }
                }
            }
        }

        public override string ToString()
        {
            return this.Name;
        }
        #endregion Methods
    }
}

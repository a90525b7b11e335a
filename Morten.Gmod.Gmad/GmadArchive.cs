using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Morten.Gmod.Gmad
{
    /// <summary>
    /// A Garry's Mod addon archive ("GMAD"). Opening it reads the header and the file list; the
    /// files' data stays in the archive until it is extracted.
    /// </summary>
    public class GmadArchive
    {
        #region Fields
        private volatile bool extractionCancelled;
        #endregion Fields

        #region Init
        /// <summary>
        /// Throws for a missing file, for one that does not start with "GMAD" and for one that ends
        /// before its file list does.
        /// </summary>
        public GmadArchive(string fileName)
        {
            this.FileName = fileName;

            using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "GMAD")
                {
                    throw new InvalidDataException("The file is not a GMAD archive.");
                }

                byte version = reader.ReadByte();
                reader.ReadUInt64(); // Steam id
                reader.ReadUInt64(); // Timestamp

                if (version > 1)
                {
                    // Required content: strings ended by an empty one.
                    while (ReadString(reader).Length > 0)
                    {
                    }
                }

                this.Name = ReadString(reader);
                this.Description = ReadString(reader);
                this.Author = ReadString(reader);
                reader.ReadInt32(); // Addon version

                // Each entry's data follows the previous one's, so its offset is the sum of the
                // sizes before it, counted from the end of the list.
                List<FileEntry> files = new List<FileEntry>();
                long offset = 0;
                while (reader.ReadUInt32() != 0)
                {
                    string name = ReadString(reader);
                    long size = reader.ReadInt64();
                    reader.ReadUInt32(); // CRC32

                    files.Add(new FileEntry(this, name, size, offset));
                    offset += size;
                }

                this.DataOffset = reader.BaseStream.Position;
                this.Files = files.ToArray();
            }
        }
        #endregion Init

        #region Events
        public event EventHandler<FileEventArgs> FileExtracting;
        public event EventHandler<FileEventArgs> FileExtracted;
        public event EventHandler<FileProgressEventArgs> ExtractionProgress;
        #endregion Events

        #region Props
        public string FileName { get; private set; }
        public string Name { get; private set; }
        public string Author { get; private set; }
        public string Description { get; private set; }
        public FileEntry[] Files { get; private set; }

        /// <summary>
        /// ExtractionProgress is raised only for files of at least this many bytes.
        /// </summary>
        public long ExtractionProgressMinimumFileSize { get; set; }

        internal long DataOffset { get; private set; }
        #endregion Props

        #region Methods
        public void Extract(string folder)
        {
            this.Extract(folder, true);
        }

        /// <summary>
        /// Without structure every file goes straight into the folder under its bare name.
        /// </summary>
        public void Extract(string folder, bool structure)
        {
            // A cancellation from an earlier extraction does not stop this one.
            this.extractionCancelled = false;

            using (FileStream archive = File.OpenRead(this.FileName))
            {
                foreach (FileEntry file in this.Files)
                {
                    if (this.extractionCancelled)
                    {
                        break;
                    }

                    FileEventArgs e = new FileEventArgs(file);
                    EventHandler<FileEventArgs> extracting = this.FileExtracting;
                    if (extracting != null)
                    {
                        extracting(this, e);
                    }

                    if (e.Cancel)
                    {
                        continue;
                    }

                    string path = Path.Combine(folder, structure ? file.Name : Path.GetFileName(file.Name));
                    Directory.CreateDirectory(Path.GetDirectoryName(path));

                    Action<int> progress = null;
                    EventHandler<FileProgressEventArgs> progressHandler = this.ExtractionProgress;
                    if (progressHandler != null && file.Size >= this.ExtractionProgressMinimumFileSize)
                    {
                        progress = percent => progressHandler(this, new FileProgressEventArgs(file, percent));
                    }

                    file.Extract(archive, path, progress);

                    EventHandler<FileEventArgs> extracted = this.FileExtracted;
                    if (extracted != null)
                    {
                        extracted(this, e);
                    }
                }
            }
        }

        /// <summary>
        /// Safe to call from another thread: a running Extract stops before its next file and
        /// returns normally.
        /// </summary>
        public void CancelExtraction()
        {
            this.extractionCancelled = true;
        }

        private static string ReadString(BinaryReader reader)
        {
            List<byte> bytes = new List<byte>();
            byte b;
            while ((b = reader.ReadByte()) != 0)
            {
                bytes.Add(b);
            }

            return Encoding.UTF8.GetString(bytes.ToArray());
        }
        #endregion Methods
    }
}

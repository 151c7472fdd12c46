// Stand-in for the Dalrilor zip helpers, on top of System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;

namespace Dalrilor.Common.Zip
{
    public enum EntryOpenOptions
    {
        None = 0,
    }

    public static class ZipArchiveFactory
    {
        /// <summary>
        /// Tells whether a seekable stream holds a zip archive, and rewinds it.
        /// </summary>
        public static bool IsValid(Stream stream)
        {
            long position = stream.Position;
            try
            {
                using (new ZipArchive(stream, ZipArchiveMode.Read, true))
                {
                    return true;
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }
            finally
            {
                stream.Position = position;
            }
        }
    }

    public class SlimZipArchive : IDisposable
    {
        private readonly ZipArchive archive;

        public SlimZipArchive(Stream stream, bool readOnly, bool leaveOpen)
        {
            this.archive = new ZipArchive(stream, readOnly ? ZipArchiveMode.Read : ZipArchiveMode.Update, leaveOpen);
        }

        public SlimZipArchive Archive => this;

        /// <summary>
        /// Returns the uncompressed size of an entry.
        /// </summary>
        public long GetSize(string entryName) => this.GetEntry(entryName).Length;

        public Stream GetEntryStream(string entryName, EntryOpenOptions options) => this.GetEntry(entryName).Open();

        public void Dispose() => this.archive.Dispose();

        private ZipArchiveEntry GetEntry(string entryName) => this.archive.GetEntry(entryName) ?? throw new FileNotFoundException($"The archive holds no entry '{entryName}'.", entryName);
    }
}

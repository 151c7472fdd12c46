// Stand-in for the Dalrilor zip helpers, on top of System.IO.Compression.
using System;
using System.IO;

namespace Dalrilor.Common.Zip
{
    public enum EntryOpenOptions
    {
        None = 0,
    }

    public static class ZipArchiveFactory
    {
        public static bool IsValid(Stream stream)
        {
            throw new NotImplementedException("Dalrilor.Common.Zip: ZipArchiveFactory.IsValid");
        }
    }

    public class SlimZipArchive : IDisposable
    {
        public SlimZipArchive(Stream stream, bool readOnly, bool leaveOpen)
        {
            throw new NotImplementedException("Dalrilor.Common.Zip: SlimZipArchive");
        }

        public SlimZipArchive Archive => this;

        public long GetSize(string entryName)
        {
            throw new NotImplementedException("Dalrilor.Common.Zip: SlimZipArchive.GetSize");
        }

        public Stream GetEntryStream(string entryName, EntryOpenOptions options)
        {
            throw new NotImplementedException("Dalrilor.Common.Zip: SlimZipArchive.GetEntryStream");
        }

        public void Dispose()
        {
        }
    }
}

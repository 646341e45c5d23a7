// Stand-in for SevenZipSharp (not served): the members of SevenZipBase and SevenZipExtractor that
// the launcher's API/APIHandler.cs calls. The extraction is handed on to the served SharpCompress
// package, so the 7z library path is only kept, not loaded.
using System;
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace SevenZip
{
    public abstract class SevenZipBase
    {
        public static string LibraryPath { get; private set; }

        public static void SetLibraryPath(string libraryPath) => LibraryPath = libraryPath;
    }

    public sealed class SevenZipExtractor : SevenZipBase, IDisposable
    {
        private readonly IArchive archive;

        public SevenZipExtractor(Stream archiveStream) : this(archiveStream, null) { }

        public SevenZipExtractor(Stream archiveStream, string password)
        {
            archive = ArchiveFactory.Open(archiveStream, new ReaderOptions { Password = password, LeaveStreamOpen = true });
        }

        public void ExtractArchive(string directory)
        {
            Directory.CreateDirectory(directory);
            archive.WriteToDirectory(directory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
        }

        public void Dispose() => archive.Dispose();
    }
}

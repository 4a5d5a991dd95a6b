// Stand-in for ZipStorer (the single-file zip class), holding only what this program calls: it
// writes a new zip file, handing the work to System.IO.Compression. It sits in ST.HighLevel, where
// its callers (and the program's ZipFileEntry) reach it.
using System;
using System.IO;
using System.IO.Compression;

namespace ST.HighLevel
{
    public class ZipStorer : IDisposable
    {
        public enum Compression : ushort
        {
            Store = 0,
            Deflate = 8,
        }

        private readonly ZipArchive archive;

        private ZipStorer(Stream stream)
        {
            archive = new ZipArchive(stream, ZipArchiveMode.Create);
        }

        /// <summary>Creates the zip file at path. System.IO.Compression keeps no archive comment
        /// on .NET Framework, so the comment is not written.</summary>
        public static ZipStorer Create(string path, string comment)
        {
            return new ZipStorer(new FileStream(path, FileMode.Create, FileAccess.ReadWrite));
        }

        /// <summary>Adds the rest of source as the entry nameInZip.</summary>
        public void AddStream(Compression method, string nameInZip, Stream source, DateTime modTime)
        {
            ZipArchiveEntry entry = archive.CreateEntry(nameInZip, method == Compression.Store ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
            entry.LastWriteTime = modTime;
            using (Stream s = entry.Open())
            {
                source.CopyTo(s);
            }
        }

        /// <summary>Writes the zip's central directory and closes the file.</summary>
        public void Dispose()
        {
            archive.Dispose();
        }
    }
}

// Stand-in for the SharpCompress API that TarProcessor.cs was written against: its tar writer,
// handing on to System.Formats.Tar.TarWriter in GNU format, so long names survive.
using SharpCompress.Common;
using System;
using System.Formats.Tar;
using System.IO;

namespace SharpCompress.Writer.Tar
{
    public class TarWriter : IDisposable
    {
        private readonly System.Formats.Tar.TarWriter writer;

        public TarWriter(Stream stream, CompressionInfo info)
        {
            // Disposing the writer ends the archive and closes the stream under it.
            writer = new System.Formats.Tar.TarWriter(stream, TarEntryFormat.Gnu, false);
        }

        public void WriteDirectory(string name, DateTime modificationTime)
        {
            // Tar marks directory names with a trailing '/'.
            writer.WriteEntry(new GnuTarEntry(TarEntryType.Directory, name.TrimEnd('/') + "/") { ModificationTime = modificationTime });
        }

        public void Write(string name, Stream source, DateTime modificationTime)
        {
            writer.WriteEntry(new GnuTarEntry(TarEntryType.RegularFile, name) { ModificationTime = modificationTime, DataStream = source });
        }

        public void Dispose()
        {
            writer.Dispose();
        }
    }
}

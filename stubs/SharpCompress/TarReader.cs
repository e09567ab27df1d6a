// Stand-in for the SharpCompress API that TarProcessor.cs was written against: its forward-only
// tar reader, handing on to System.Formats.Tar.TarReader.
using SharpCompress.Common;
using SharpCompress.Common.Tar;
using System;
using System.IO;

namespace SharpCompress.Reader.Tar
{
    public class TarReader : IDisposable
    {
        private readonly System.Formats.Tar.TarReader reader;
        private System.Formats.Tar.TarEntry current;

        public TarReader(Stream stream, Options options)
        {
            // Disposing the reader closes the stream under it.
            reader = new System.Formats.Tar.TarReader(stream, false);
        }

        public TarEntry Entry { get { return new TarEntry(current); } }

        public bool MoveToNextEntry()
        {
            current = reader.GetNextEntry(false);
            return current != null;
        }

        public void WriteEntryTo(Stream stream)
        {
            if (current.DataStream != null) {
                current.DataStream.CopyTo(stream);
            }
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}

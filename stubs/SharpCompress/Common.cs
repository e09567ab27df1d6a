// Stand-in for the SharpCompress API that TarProcessor.cs was written against: the option and
// entry types of its tar reader and writer, handing on to System.Formats.Tar.
using System.Formats.Tar;

namespace SharpCompress.Common
{
    public enum CompressionType
    {
        None
    }

    public enum Options
    {
        None
    }

    public class CompressionInfo
    {
        public CompressionType Type { get; set; }
    }
}

namespace SharpCompress.Common.Tar
{
    public class TarEntry
    {
        private readonly System.Formats.Tar.TarEntry entry;

        internal TarEntry(System.Formats.Tar.TarEntry entry)
        {
            this.entry = entry;
        }

        public string FilePath { get { return entry.Name; } }
        public long Size { get { return entry.Length; } }
        public bool IsDirectory { get { return entry.EntryType == TarEntryType.Directory; } }
    }
}

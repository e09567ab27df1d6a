// Stand-in for the SharpCompress API that TarProcessor.cs was written against: its gzip stream,
// handing on to System.IO.Compression.GZipStream.
using System.IO;

namespace SharpCompress.Compressor
{
    public enum CompressionMode
    {
        Compress,
        Decompress
    }
}

namespace SharpCompress.Compressor.Deflate
{
    using SharpCompress.Compressor;

    public class GZipStream : System.IO.Compression.GZipStream
    {
        public GZipStream(Stream stream, CompressionMode mode, bool leaveOpen)
            : base(stream, mode == CompressionMode.Compress ? System.IO.Compression.CompressionMode.Compress : System.IO.Compression.CompressionMode.Decompress, leaveOpen)
        {
        }
    }
}

/*
 * Scans, creates and extracts tar archives, plain or gzip-compressed, with the SharpCompress
 * library, rooted at one directory on disk. Public operations lock on the callback, open the
 * archive file and drive a reader, writer or scanner that reports each entry to the callback
 * before acting on it. Setting Abort raises ProcessAbortException, which is caught so the
 * operation just stops. Scans return Statistics with entry counts and byte totals, and other
 * failures are rethrown as TarProcessException. Entry names use '/' and are compared after
 * Normalize strips slashes from both ends.
 */
using SharpCompress.Common;
using SharpCompress.Compressor;
using SharpCompress.Compressor.Deflate;
using SharpCompress.Reader.Tar;
using SharpCompress.Common.Tar;
using SharpCompress.Writer.Tar;
using System;
using System.IO;

namespace Agilent.B1500.Archive.Tar
{
    public class TarProcessor
    {
        /// <summary>
        /// Carries one entry name to the callback; the callback sets Abort to stop the whole
        /// operation after this entry is reported but before it is processed or counted.
        /// </summary>
        public class ProcessEventArgs : System.EventArgs
        {
            private string entry;
            private string message;
            private bool abort;

            public ProcessEventArgs(string entry) : 
                this(entry, null) { }

            public ProcessEventArgs(string entry, string message)
            {
                this.entry = entry;
                this.message = message;
                this.abort = false;
            }

            public string Entry
            {
                // Null entry and message read as empty strings, so callbacks need not check for
                // null.
                get { return entry == null ? string.Empty : entry; }
            }

            public string Message
            {
                get { return message == null ? string.Empty : message; }
            }

            public bool Abort
            {
                get { return abort; }
                set { abort = value; }
            }
        }

        public delegate void Callback(ProcessEventArgs args);

        /// <summary>
        /// Thrown when a callback sets Abort, unwinding the scan, write or extraction loop; it is
        /// caught before the SystemException and Exception handlers, so an abort ends quietly
        /// instead of being wrapped.
        /// </summary>
        protected class ProcessAbortException : ApplicationException
        {
            private ProcessEventArgs args;

            public ProcessAbortException(ProcessEventArgs args)
            {
                this.args = args;
            }

            public ProcessEventArgs Args
            {
                // Null args are replaced by an empty instance so readers of Args always get an
                // object.
                get { return args == null ? new ProcessEventArgs(null, null) : args; }
            }
        }

        /// <summary>
        /// Mutable value type; because it is a struct, Accumulate must be called on a stored field
        /// and not on a copy for the totals to stick, and each scanner copies Empty into its own
        /// field.
        /// </summary>
        public struct Statistics
        {
            public static readonly Statistics Empty = new Statistics(0, 0);

            private int count;
            private long size;

            internal Statistics(int count, int size) 
            { 
                this.count = count;
                this.size = size;
            }

            public int Count { get { return count; } }
            public long Size { get { return size; } }

            /// <summary>
            /// Counts the entry and adds its Size; null entries are skipped.
            /// </summary>
            public void Accumulate(TarEntry entry)
            {
                if (entry != null) {
                    ++count;
                    size += entry.Size;
                }
            }

            /// <summary>
            /// Directories add to Count only; a directory holding files of 10 and 20 bytes scans as
            /// Count 3, Size 30.
            /// </summary>
            public void Accumulate(DirectoryInfo info)
            {
                if (info != null) {
                    ++count;
                }
            }

            public void Accumulate(FileInfo info)
            {
                if (info != null) {
                    ++count;
                    size += info.Length;
                }
            }
        }

        /// <summary>
        /// Walks every entry of a tar stream in order, reporting each to the callback, then to the
        /// Process hook, then adding it to the statistics.
        /// </summary>
        protected class ArchiveScanner
        {
            protected readonly Stream stream;

            private TarProcessor.Callback callback;
            private Statistics statistics;

            public ArchiveScanner(Stream stream, TarProcessor.Callback callback)
            {
                if (stream == null || callback == null) {
                    throw new ArgumentNullException();
                }

                this.stream = stream;
                this.callback = callback;
                this.statistics = Statistics.Empty;
            }

            /// <summary>
            /// An abort still returns the totals so far, which leave out the aborted entry because
            /// the throw comes before Accumulate.
            /// </summary>
            public Statistics Scan()
            {
                try {
                    ScanArchive();
                }
                catch (ProcessAbortException) {
                }
                
                return statistics;
            }

            /// <summary>
            /// Hook for subclasses, called after the callback accepts an entry and before it is
            /// counted; does nothing here.
            /// </summary>
            protected virtual void Process(TarEntry entry) { }

            private void ScanArchive()
            {
                using (TarReader reader = new TarReader(stream, Options.None)) {
                    while (reader.MoveToNextEntry()) {
                        TarEntry entry = reader.Entry;

                        ProcessEventArgs args = new ProcessEventArgs(Normalize(entry.FilePath));

                        callback(args);
                        if (args.Abort) {
                            throw new ProcessAbortException(args);
                        }

                        Process(entry);

                        statistics.Accumulate(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Walks a directory tree depth-first: each directory is reported, then its files, then
        /// each subdirectory recursively, the same order in which Archive writes entries.
        /// </summary>
        protected class DirectoryScanner
        {
            protected readonly string directory;

            private TarProcessor.Callback callback;
            private Statistics statistics;

            public DirectoryScanner(string directory, TarProcessor.Callback callback)
            {
                if (directory == null || callback == null) {
                    throw new ArgumentNullException();
                }

                // Surrounding whitespace is trimmed, and a blank path is rejected with
                // ArgumentException.
                directory = directory.Trim();
                if (directory.Length == 0) {
                    throw new ArgumentException();
                }

                this.directory = directory;
                this.callback = callback;
                this.statistics = Statistics.Empty;
            }

            public Statistics Scan()
            {
                try {
                    ScanDirectory(directory);
                }
                catch (ProcessAbortException) {
                }
                
                return statistics;
            }

            protected virtual void ProcessDirectory(string entry) { }
            protected virtual void ProcessFile(string entry) { }

            /// <summary>
            /// The root passed in is reported and counted as a directory too, so an empty directory
            /// scans as Count 1, Size 0.
            /// </summary>
            private void ScanDirectory(string root)
            {
                string[] files = Directory.GetFiles(root);

                this.OnProcessDirectory(root);

                foreach (string file in files) {
                    this.OnProcessFile(file);
                }

                // Subdirectories are listed and entered only after this directory's files are
                // handled.
                string[] directories = Directory.GetDirectories(root);

                foreach (string directory in directories) {
                    ScanDirectory(directory);
                }
            }

            private void OnProcessDirectory(string entry)
            {
                ProcessEventArgs args = new ProcessEventArgs(Normalize(entry));

                callback(args);
                if (args.Abort) {
                    throw new ProcessAbortException(args);
                }

                ProcessDirectory(entry);

                // The DirectoryInfo exists only to pick the Accumulate overload that adds one to
                // Count.
                statistics.Accumulate(new DirectoryInfo(entry));
            }

            private void OnProcessFile(string entry)
            {
                ProcessEventArgs args = new ProcessEventArgs(Normalize(entry));

                callback(args);
                if (args.Abort) {
                    throw new ProcessAbortException(args);
                }

                ProcessFile(entry);

                // FileInfo.Length reads the size from disk at this moment, so a file removed since
                // listing throws here, and ScanDirectory wraps that in TarProcessException.
                statistics.Accumulate(new FileInfo(entry));
            }
        }

        /// <summary>
        /// Separator used inside tar entry names whatever the platform separator is.
        /// </summary>
        protected const char tarDirectorySeparatorChar = '/';

        protected readonly string archive;
        protected readonly string directory;
        protected readonly Callback callback;

        /// <summary>
        /// Archive and directory must be non-null and are trimmed and must be non-blank; callback
        /// may be null.
        /// </summary>
        public TarProcessor(string archive, string directory, Callback callback)
        {
            if (archive == null || directory == null) {
                throw new ArgumentNullException();
            }

            archive = archive.Trim();
            if (archive.Length == 0) {
                throw new ArgumentException();
            }

            directory = directory.Trim();
            if (directory.Length == 0) {
                throw new ArgumentException();
            }

            this.archive = archive;
            this.directory = directory;
            // A null callback becomes a new Fallback delegate, so that instance locks on its own
            // object; instances sharing one callback delegate run their operations one at a time.
            this.callback = callback == null ? new Callback(Fallback) : callback;
        }

        /// <summary>
        /// Counts entries of an uncompressed tar file without extracting; the using block closes
        /// the file even when an exception ends the scan.
        /// </summary>
        public Statistics ScanTarArchive()
        {
            lock (callback) {
                try {
                    using (FileStream stream = OpenForSequentialRead(archive)) {
                        return 
                            new ArchiveScanner(stream, callback).Scan();
                    }
                }
                catch (SystemException e) {
                    // The SystemException overload keeps e as the cause; the general catch below
                    // goes through the Exception overload, which keeps only e's message.
                    throw new TarProcessException(e);
                }
                catch (Exception e) {
                    throw new TarProcessException(e);
                }
            }
        }

        public Statistics ScanTarGZipArchive()
        {
            lock (callback) {
                try {
                    // The false argument leaves the inner stream not open, so disposing the
                    // GZipStream also closes the file.
                    using (GZipStream stream = new GZipStream(OpenForSequentialRead(archive), CompressionMode.Decompress, false)) {
                        return
                            new ArchiveScanner(stream, callback).Scan();
                    }
                }
                catch (SystemException e) {
                    throw new TarProcessException(e);
                }
                catch (Exception e) {
                    throw new TarProcessException(e);
                }
            }
        }

        /// <summary>
        /// Scanning the disk tree needs no archive file, only directory.
        /// </summary>
        public Statistics ScanDirectory()
        {
            lock (callback) {
                try {
                    return 
                        new DirectoryScanner(directory, callback).Scan();
                }
                catch (SystemException e) {
                    throw new TarProcessException(e);
                }
                catch (Exception e) {
                    throw new TarProcessException(e);
                }
            }
        }

        /// <summary>
        /// Same as CreateRelativeTarArchive: entry names are relative to directory.
        /// </summary>
        public void CreateTarArchive()
        {
            CreateRelativeTarArchive();
        }

        /// <summary>
        /// Writes the whole tree under directory to archive, replacing any existing file; after an
        /// abort the writer and file are still disposed and the entries written before it stay in
        /// the file.
        /// </summary>
        public void CreateRelativeTarArchive()
        {
            lock (callback) {
                try {
                    using (FileStream stream = CreateForSequentialWrite(archive)) {
                        CreateRelativeTarArchive(stream);
                    }
                }
                catch (ProcessAbortException) {
                }
                catch (SystemException e) {
                    throw new TarProcessException(e);
                }
                catch (Exception e) {
                    throw new TarProcessException(e);
                }
            }
        }

        /// <summary>
        /// Extracts every entry under directory, creating missing folders and overwriting existing
        /// files.
        /// </summary>
        public void ExtractTarArchive()
        {
            lock (callback) {
                try {
                    using (FileStream stream = OpenForSequentialRead(archive)) {
                        ExtractTarArchive(stream);
                    }
                }
                catch (ProcessAbortException) {
                }
                catch (SystemException e) {
                    throw new TarProcessException(e);
                }
                catch (Exception e) {
                    throw new TarProcessException(e);
                }
            }
        }

        public void CreateTarGZipArchive()
        {
            CreateRelativeTarGZipArchive();
        }

        public void CreateRelativeTarGZipArchive()
        {
            lock (callback) {
                try {
                    using (GZipStream stream = new GZipStream(CreateForSequentialWrite(archive), CompressionMode.Compress, false)) {
                        CreateRelativeTarArchive(stream);
                    }
                }
                catch (ProcessAbortException) {
                }
                catch (SystemException e) {
                    throw new TarProcessException(e);
                }
                catch (Exception e) {
                    throw new TarProcessException(e);
                }
            }
        }

        public void ExtractTarGZipArchive()
        {
            lock (callback) {
                try {
                    using (GZipStream stream = new GZipStream(OpenForSequentialRead(archive), CompressionMode.Decompress, false)) {
                        ExtractTarArchive(stream);
                    }
                }
                catch (ProcessAbortException) {
                }
                catch (SystemException e) {
                    throw new TarProcessException(e);
                }
                catch (Exception e) {
                    throw new TarProcessException(e);
                }
            }
        }

        /// <summary>
        /// Extracts the first entry whose normalized name equals path after platform separators
        /// become '/', so 'data\a.txt' looks for 'data/a.txt'. A null path does nothing. Entries
        /// read before the match are still reported to the callback and may abort.
        /// </summary>
        public void ExtractTarGZipArchiveEntry(string path)
        {
            if (path == null) {
                return;
            }

            lock (callback) {
                try {
                    using (GZipStream stream = new GZipStream(OpenForSequentialRead(archive), CompressionMode.Decompress, false)) {
                        ExtractTarArchiveEntry(stream, path.Replace(Path.DirectorySeparatorChar, tarDirectorySeparatorChar).Trim());
                    }
                }
                catch (ProcessAbortException) {
                }
                catch (SystemException e) {
                    throw new TarProcessException(e);
                }
                catch (Exception e) {
                    throw new TarProcessException(e);
                }
            }
        }

        /// <summary>
        /// Writes plain tar; gzip, when wanted, comes from the stream the caller passes in.
        /// </summary>
        private void CreateRelativeTarArchive(Stream stream)
        {
            using (TarWriter writer = new TarWriter(stream, CreateCompressionInfo(CompressionType.None))) {
                // Starting at '.', the root is written as a directory entry and names take the
                // form './sub/file.txt' relative to directory.
                Archive(writer, ".");
            }
        }

        /// <summary>
        /// Reports entry, then either writes a directory header and recurses into its files and
        /// subdirectories, or writes one file's contents; a path that is neither throws
        /// FileNotFoundException.
        /// </summary>
        private void Archive(TarWriter writer, string entry)
        {
            ProcessEventArgs args = new ProcessEventArgs(Normalize(entry));

            callback(args);
            if (args.Abort) {
                throw new ProcessAbortException(args);
            }

            // entry stays relative, so it becomes the stored name while the combined path is used
            // for disk access.
            string path = Path.Combine(directory, entry);

            if (Directory.Exists(path)) {

                // Directory names, like file names below, are stored with the tar separator.
                writer.WriteDirectory(entry.Replace(Path.DirectorySeparatorChar, tarDirectorySeparatorChar), new DirectoryInfo(path).LastWriteTimeUtc);

                string[] files = Directory.GetFiles(path);

                foreach (string file in files) {
                    this.Archive(writer, Path.Combine(entry, Path.GetFileName(file)));
                }

                string[] directories = Directory.GetDirectories(path);

                foreach (string directory in directories) {
                    this.Archive(writer, Path.Combine(entry, Path.GetFileName(directory)));
                }

            } else if (File.Exists(path)) 

                using (FileStream stream = OpenForSequentialRead(path)) {
                    // Each file is opened with FileShare.None, so a file held open elsewhere can
                    // make the whole archive operation fail with TarProcessException.
                    writer.Write(entry.Replace(Path.DirectorySeparatorChar, tarDirectorySeparatorChar), stream, new FileInfo(path).LastWriteTimeUtc);
                }

            else

                throw new FileNotFoundException(path);
        }

        /// <summary>
        /// For each entry: report it, resolve its path under directory, make sure its parent folder
        /// exists, then create the folder or stream the entry's data into a new file.
        /// </summary>
        private void ExtractTarArchive(Stream stream)
        {
            using (TarReader reader = new TarReader(stream, Options.None)) {
                while (reader.MoveToNextEntry()) {
                    TarEntry entry = reader.Entry;

                    ProcessEventArgs args = new ProcessEventArgs(Normalize(entry.FilePath));

                    callback(args);
                    if (args.Abort) {
                        throw new ProcessAbortException(args);
                    }

                    // Throws IOException for entries resolving outside directory, which ends
                    // extraction with TarProcessException; files already written remain.
                    string path = ResolveEntryPath(entry.FilePath);
                    
                    // Parents are created here so a file listed before its directory entry still
                    // has a folder to land in.
                    string parentPath = Path.GetDirectoryName(path);
                    if (!Directory.Exists(parentPath)) {
                        Directory.CreateDirectory(parentPath);
                    }

                    if (entry.IsDirectory) {
                        if (!Directory.Exists(path)) {
                            Directory.CreateDirectory(path);
                        }
                    } else {
                        // FileMode.Create truncates an existing file of the same name.
                        using (FileStream file = CreateForSequentialWrite(path)) {
                            reader.WriteEntryTo(file);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads and reports each entry until the match, writes that one and breaks, so entries
        /// after it are never read.
        /// </summary>
        private void ExtractTarArchiveEntry(Stream stream, string entryName)
        {
            using (TarReader reader = new TarReader(stream, Options.None)) {
                while (reader.MoveToNextEntry()) {
                    TarEntry entry = reader.Entry;

                    ProcessEventArgs args = new ProcessEventArgs(Normalize(entry.FilePath));

                    callback(args);
                    if (args.Abort) {
                        throw new ProcessAbortException(args);
                    }

                    // Both sides are trimmed of '/', so an archive name 'docs/' matches a request
                    // for 'docs'.
                    if (Normalize(entry.FilePath) != Normalize(entryName)) {
                        continue;
                    }

                    string path = ResolveEntryPath(entry.FilePath);

                    string parentPath = Path.GetDirectoryName(path);
                    if (!Directory.Exists(parentPath)) {
                        Directory.CreateDirectory(parentPath);
                    }

                    if (entry.IsDirectory) {
                        if (!Directory.Exists(path)) {
                            Directory.CreateDirectory(path);
                        }
                        // Stopping at the first match means a later entry with the same name is
                        // ignored.
                        break;
                    }

                    using (FileStream file = CreateForSequentialWrite(path)) {
                        reader.WriteEntryTo(file);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Opens for exclusive reading with a buffer of 4 &lt;&lt; 14, that is 65536 bytes, and a
        /// sequential-scan hint.
        /// </summary>
        private static FileStream OpenForSequentialRead(string filename)
        {
            return
                new FileStream(
                    filename, 
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.None,
                    4 << 14,
                    FileOptions.SequentialScan);
        }

        /// <summary>
        /// Creates or truncates the file, with the same sharing, buffer size and hint as
        /// OpenForSequentialRead.
        /// </summary>
        private static FileStream CreateForSequentialWrite(string filename)
        {
            return
                new FileStream(
                    filename,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    4 << 14,
                    FileOptions.SequentialScan);
        }

        /// <summary>
        /// Compares full paths without regard to case: with directory C:\out, 'a/b.txt' passes,
        /// while '../x.txt' resolves to C:\x.txt and throws IOException.
        /// </summary>
        private string ResolveEntryPath(string entryPath)
        {
            string path = Path.Combine(directory, entryPath);
            // Trailing separators are trimmed so the root compares alike whether given as 'C:\out'
            // or 'C:\out\'.
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(path);

            // Requiring the separator after root stops a sibling such as C:\output from passing as
            // a child of C:\out.
            if (!string.Equals(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase) &&
                !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                throw new IOException(entryPath);
            }

            // The combined path is returned rather than the full one, so a relative directory
            // stays relative.
            return path;
        }

        /// <summary>
        /// No-op callback used when none is supplied; it never sets Abort.
        /// </summary>
        private static void Fallback(ProcessEventArgs args) { }

        private static CompressionInfo CreateCompressionInfo(CompressionType type)
        {
            CompressionInfo info = new CompressionInfo();
            info.Type = type;
            return info;
        }

        /// <summary>
        /// Strips '/' from both ends only; backslashes and whitespace are kept.
        /// </summary>
        private static string Normalize(string path)
        {
            return path.Trim(tarDirectorySeparatorChar);
        }
    }
}

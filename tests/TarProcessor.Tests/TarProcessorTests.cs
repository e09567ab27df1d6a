/*
 * Tests TarProcessor against a small tree: in/a.txt holding "hello", in/sub/b.txt holding "abc",
 * and an empty folder in/empty. Results are extracted into out, under a fresh temp folder. xUnit
 * creates a new instance for each test, so every test gets its own tree, and Dispose deletes that
 * tree afterwards. Processors come from one helper, whose callback records every entry name in
 * seen and can abort on a chosen call. Tests that first create an archive clear seen, so later
 * checks count only the entries of the scan or extraction under test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Xunit;

namespace Agilent.B1500.Archive.Tar.Tests
{
    public class TarProcessorTests : IDisposable
    {
        /// <summary>
        /// The entry names the tests expect for this tree in ordinal order: the root as "." and
        /// every other item as a "./"-prefixed relative path.
        /// </summary>
        private static readonly string[] entries = { ".", "./a.txt", "./empty", "./sub", "./sub/b.txt" };

        private readonly string temp = Directory.CreateTempSubdirectory().FullName;
        private readonly string input;
        private readonly string output;
        private readonly List<string> seen = new List<string>();

        public TarProcessorTests()
        {
            input = Path.Combine(temp, "in");
            output = Path.Combine(temp, "out");
            Directory.CreateDirectory(Path.Combine(input, "sub"));
            Directory.CreateDirectory(Path.Combine(input, "empty"));
            File.WriteAllText(Path.Combine(input, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(input, "sub", "b.txt"), "abc");
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        private TarProcessor Processor(string archive, string directory, int abortAt = 0)
        {
            return new TarProcessor(Path.Combine(temp, archive), directory, args => {
                seen.Add(args.Entry);
                // Each entry is added before this check, so seen.Count is at least 1 here; the
                // default abortAt of 0 therefore never aborts. With abortAt 3, the third callback
                // sets Abort.
                args.Abort = seen.Count == abortAt;
            });
        }

        private void AssertSameTree()
        {
            Assert.True(Directory.Exists(Path.Combine(output, "empty")));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(output, "a.txt")));
            Assert.Equal("abc", File.ReadAllText(Path.Combine(output, "sub", "b.txt")));
        }

        [Fact]
        public void ScanDirectoryCountsTheFolderItsFilesAndSubfoldersAndSumsFileBytes()
        {
            TarProcessor.Statistics statistics = Processor("x.tar", input).ScanDirectory();

            // Count 5 is the root, a.txt, empty, sub and sub/b.txt. Size 8 is 5 bytes of "hello"
            // plus 3 bytes of "abc"; folders add no bytes.
            Assert.Equal(5, statistics.Count);
            Assert.Equal(8, statistics.Size);
            Assert.Equal(5, seen.Count);
        }

        [Fact]
        public void CreatedTarArchiveScansWithRelativeEntries()
        {
            Processor("x.tar", input).CreateTarArchive();
            seen.Clear();

            TarProcessor.Statistics statistics = Processor("x.tar", input).ScanTarArchive();

            // The names are sorted first, so the check does not rely on the order in which entries
            // were written to the archive.
            Assert.Equal(entries, seen.OrderBy(entry => entry, StringComparer.Ordinal));
            Assert.Equal(5, statistics.Count);
            Assert.Equal(8, statistics.Size);
        }

        [Fact]
        public void CreatedTarArchiveExtractsTheSameFiles()
        {
            Processor("x.tar", input).CreateTarArchive();
            Processor("x.tar", output).ExtractTarArchive();

            AssertSameTree();
        }

        [Fact]
        public void CreatedTarGZipArchiveScansAndExtracts()
        {
            Processor("x.tar.gz", input).CreateTarGZipArchive();
            seen.Clear();

            TarProcessor.Statistics statistics = Processor("x.tar.gz", input).ScanTarGZipArchive();
            Processor("x.tar.gz", output).ExtractTarGZipArchive();

            // seen also collects the callbacks made during extraction, so only the first five,
            // which come from the scan, are compared.
            Assert.Equal(entries, seen.Take(5).OrderBy(entry => entry, StringComparer.Ordinal));
            Assert.Equal(5, statistics.Count);
            Assert.Equal(8, statistics.Size);
            AssertSameTree();
        }

        [Fact]
        public void ExtractTarGZipArchiveEntryWritesOnlyThatFileAndItsFolder()
        {
            Processor("x.tar.gz", input).CreateTarGZipArchive();
            Processor("x.tar.gz", output).ExtractTarGZipArchiveEntry("./sub/b.txt");

            // The output root must hold only sub, and sub only b.txt; a.txt and the empty folder
            // must not be written.
            Assert.Equal(new[] { Path.Combine(output, "sub") }, Directory.GetFileSystemEntries(output));
            Assert.Equal(new[] { Path.Combine(output, "sub", "b.txt") }, Directory.GetFileSystemEntries(Path.Combine(output, "sub")));
            Assert.Equal("abc", File.ReadAllText(Path.Combine(output, "sub", "b.txt")));
        }

        [Fact]
        public void AbortOnTheThirdEntryKeepsTheWorkOfTheFirstTwo()
        {
            Processor("x.tar", input).CreateTarArchive();
            seen.Clear();

            TarProcessor.Statistics statistics = Processor("x.tar", input, 3).ScanTarArchive();
            seen.Clear();
            Processor("x.tar", output, 3).ExtractTarArchive();

            // After the abort, the two counted entries must total 5 bytes, which means the root
            // and a.txt. The extraction aborted at the same point must leave only a.txt in the
            // output.
            Assert.Equal(2, statistics.Count);
            Assert.Equal(5, statistics.Size);
            Assert.Equal(new[] { Path.Combine(output, "a.txt") }, Directory.GetFileSystemEntries(output));
        }

        [Fact]
        public void FailuresThrowTarProcessExceptionAndBlankArgumentsArgumentException()
        {
            TarProcessException missing = Assert.Throws<TarProcessException>(() => Processor("missing.tar", input).ScanTarArchive());
            FileNotFoundException inner = Assert.IsType<FileNotFoundException>(missing.InnerException);
            // Reason carries the inner exception's message, and Message puts "The tar operation
            // failed: " in front of it.
            Assert.Equal(inner.Message, missing.Reason);
            Assert.Equal("The tar operation failed: " + inner.Message, missing.Message);

            using (System.Formats.Tar.TarWriter writer = new System.Formats.Tar.TarWriter(File.Create(Path.Combine(temp, "evil.tar")))) {
                writer.WriteEntry(new System.Formats.Tar.PaxTarEntry(System.Formats.Tar.TarEntryType.RegularFile, "../outside.txt"));
            }
            Assert.Throws<TarProcessException>(() => Processor("evil.tar", output).ExtractTarArchive());
            Assert.False(File.Exists(Path.Combine(temp, "outside.txt")));

            // A whitespace archive path or an empty directory must be rejected when the processor
            // is built, before any operation runs.
            Assert.Throws<ArgumentException>(() => new TarProcessor(" ", input, null));
            Assert.Throws<ArgumentException>(() => new TarProcessor("x.tar", "", null));
        }

        [Fact]
        public void TarProcessExceptionSurvivesSerialization()
        {
            TarProcessException original = new TarProcessException(new IOException("disk full"));
            SerializationInfo info = new SerializationInfo(typeof(TarProcessException), new FormatterConverter());

            // Writes the exception out through GetObjectData and rebuilds it with the
            // serialization constructor; Reason and Message must come through unchanged.
            original.GetObjectData(info, new StreamingContext());
            TarProcessException copy = new TarProcessException(info, new StreamingContext());

            Assert.Equal("disk full", copy.Reason);
            Assert.Equal(original.Message, copy.Message);
        }
    }
}

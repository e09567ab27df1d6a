/*
 * Reads an operation name, an archive path and a directory from the command line, then runs that
 * one operation through a TarProcessor whose callback prints each entry it is given. Scan
 * operations also print the entry count and total size. The exit code is 0 on success, 1 when the
 * operation throws TarProcessException (its message goes to standard error), and 2 for bad
 * arguments.
 */
using Agilent.B1500.Archive.Tar;
using System;

namespace TarExample
{
    /// <summary>
    /// Runs one public TarProcessor operation on an archive and a directory, printing each entry
    /// that the callback is given.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Only the single-entry extraction reads a fourth argument, the entry name; checking
            // it here keeps args[3] in the switch from going out of range.
            if (args.Length < 3 || (args[0] == "ExtractTarGZipArchiveEntry" && args.Length < 4)) {
                return Usage();
            }

            TarProcessor processor = new TarProcessor(args[1], args[2], e => Console.WriteLine(e.Entry));

            try {
                switch (args[0]) {
                    // Print always returns 0, so the scan cases can return straight from the
                    // switch.
                    case "ScanDirectory": return Print(processor.ScanDirectory());
                    case "ScanTarArchive": return Print(processor.ScanTarArchive());
                    case "ScanTarGZipArchive": return Print(processor.ScanTarGZipArchive());
                    case "CreateTarArchive": processor.CreateTarArchive(); break;
                    case "CreateRelativeTarArchive": processor.CreateRelativeTarArchive(); break;
                    case "CreateTarGZipArchive": processor.CreateTarGZipArchive(); break;
                    case "CreateRelativeTarGZipArchive": processor.CreateRelativeTarGZipArchive(); break;
                    case "ExtractTarArchive": processor.ExtractTarArchive(); break;
                    case "ExtractTarGZipArchive": processor.ExtractTarGZipArchive(); break;
                    case "ExtractTarGZipArchiveEntry": processor.ExtractTarGZipArchiveEntry(args[3]); break;
                    // An unknown operation name still gets past the argument check and the
                    // constructor above, and is only rejected here.
                    default: return Usage();
                }
            }
            catch (TarProcessException e) {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            return 0;
        }

        private static int Print(TarProcessor.Statistics statistics)
        {
            Console.WriteLine("Count: {0}", statistics.Count);
            Console.WriteLine("Size: {0}", statistics.Size);
            return 0;
        }

        private static int Usage()
        {
            Console.Error.WriteLine("usage: TarExample OPERATION ARCHIVE DIRECTORY [ENTRY]");
            return 2;
        }
    }
}

/*
 * Creates two operator-maintained block files, MyCallBlock.dat and MyConnectBlock.dat, in the
 * setup data directory when they do not yet exist. EnsureCreated resolves the directory once and
 * passes it to one check-then-write helper per file. A file that already exists is left untouched,
 * so operator edits survive later calls. New files hold only a comment header.
 */
using System.IO;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcObjs.ArcUtils
{
    /// <summary>Creates absent local block-file defaults without overwriting operator edits.</summary>
    internal static class LocalBlockFileDefaults
    {
        /// <summary>Writes missing call and connect-block templates.</summary>
        public static void EnsureCreated()
        {
            // The separator is appended here because the helpers join the directory and the file
            // name by plain string concatenation.
            var directory = ServerDataRuntime.SetupDataRoot + Path.DirectorySeparatorChar;
            EnsureCallBlock(directory);
            EnsureConnectBlock(directory);
        }

        private static void EnsureCallBlock(string setupDirectory)
        {
            var path = setupDirectory + "MyCallBlock.dat";
            // Only absence triggers a write, so an existing file, even an empty one, is never
            // rewritten through this path.
            if (!File.Exists(path))
            {
                WriteCallBlock(path);
            }
        }

        private static void EnsureConnectBlock(string setupDirectory)
        {
            var path = setupDirectory + "MyConnectBlock.dat";
            if (!File.Exists(path))
            {
                WriteConnectBlock(path);
            }
        }

        private static void WriteCallBlock(string filePath)
        {
            // A StreamWriter opened on a path creates the file with UTF-8 encoding and no byte
            // order mark; Close flushes the buffered lines to disk.
            var writer = new StreamWriter(filePath);
            // The template is four '#' lines that describe the file's purpose and contain no block
            // entries.
            writer.WriteLine("#------------------------------------------------------------------------------------------------------------------------");
            writer.WriteLine("# Call Block List - A list of cluster abusers.  Spots from these calls are blocked.");
            writer.WriteLine("# Maintain your own call block in this file");
            writer.WriteLine("#------------------------------------------------------------------------------------------------------------------------");
            writer.Close();
        }

        private static void WriteConnectBlock(string filePath)
        {
            var writer = new StreamWriter(filePath);
            // This uses the same four-line layout as the call block template and differs only in
            // the description line.
            writer.WriteLine("#------------------------------------------------------------------------------------------------------------------------");
            writer.WriteLine("# Connect Block List - A list of calls blocked from connecting to the cluster. ");
            writer.WriteLine("# Maintain your own connect block in this file");
            writer.WriteLine("#------------------------------------------------------------------------------------------------------------------------");
            writer.Close();
        }
    }
}

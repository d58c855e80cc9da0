// Stand-in for the framework's Microsoft.VisualBasic.FileIO, which Mono does not ship.
// Only the members that Velbezo's WebDAV handlers call; there is no recycle bin, so SendToRecycleBin deletes.
using System.IO;

namespace Microsoft.VisualBasic.FileIO
{
    public enum UIOption
    {
        OnlyErrorDialogs
    }

    public enum RecycleOption
    {
        SendToRecycleBin
    }

    public static class FileSystem
    {
        public static void DeleteFile(string file, UIOption showUI, RecycleOption recycle)
        {
            // A missing file passes silently here, because File.Delete ignores it, whereas the
            // framework's FileSystem.DeleteFile throws FileNotFoundException.
            File.Delete(file);
        }

        public static void DeleteDirectory(string directory, UIOption showUI, RecycleOption recycle)
        {
            Directory.Delete(directory, true);
        }

        public static void CopyFile(string sourceFileName, string destinationFileName, bool overwrite)
        {
            File.Copy(sourceFileName, destinationFileName, overwrite);
        }

        public static void CopyDirectory(string sourceDirectoryName, string destinationDirectoryName, bool overwrite)
        {
            Directory.CreateDirectory(destinationDirectoryName);
            foreach (string file in Directory.GetFiles(sourceDirectoryName))
                File.Copy(file, Path.Combine(destinationDirectoryName, Path.GetFileName(file)), overwrite);
            foreach (string dir in Directory.GetDirectories(sourceDirectoryName))
                CopyDirectory(dir, Path.Combine(destinationDirectoryName, Path.GetFileName(dir)), overwrite);
        }
    }
}

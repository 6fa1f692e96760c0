using System;
using System.IO;

namespace WDIO
{
    public static class Path
    {
        public static string Combine(string path1, string path2)
        {
            return System.IO.Path.Combine(path1, path2);
        }
        public static string GetDirectoryName(string path)
        {
            return System.IO.Path.GetDirectoryName(path);
        }
        public static string GetFileName(string path)
        {
            return System.IO.Path.GetFileName(path);
        }
        public static string GetPathRoot(string path)
        {
            return System.IO.Path.GetPathRoot(path);
        }
    }

    // Here a path names its volume by its mount point: both forms of a path are its full path
    public static class VolumeInfo
    {
        public static string PathAsDriveLetter(string path)
        {
            return System.IO.Path.GetFullPath(path);
        }
        public static string PathAsVolume(string path)
        {
            return System.IO.Path.GetFullPath(path);
        }
    }

    public static class SpecialFolderPath
    {
        // The program's folder under the user's local application data, created when missing
        public static string AppDataPath()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WDEngine");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    // A file or folder as the rules see it
    public class FileSystemInfo
    {
    }
}

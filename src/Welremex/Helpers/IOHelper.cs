using System;
using System.IO;

namespace Welremex.Helpers
{
    public static class IOHelper
    {
        /// <summary>
        /// Creates the directory part of path ("a/b/c.txt" creates "a/b"; "a/b/" creates "a/b").
        /// </summary>
        public static void CreateDirectoryFromFile(string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        public static void CopyDirectory(DirectoryInfo source, DirectoryInfo destination, bool recursive)
        {
            destination.Create();
            foreach (FileInfo file in source.GetFiles())
            {
                file.CopyTo(Path.Combine(destination.FullName, file.Name), true);
            }
            if (recursive)
            {
                foreach (DirectoryInfo directory in source.GetDirectories())
                {
                    CopyDirectory(directory, new DirectoryInfo(Path.Combine(destination.FullName, directory.Name)), true);
                }
            }
        }

        /// <summary>
        /// Whether every file of source exists in destination with the same length (and, if recursive,
        /// the same for every subdirectory).
        /// </summary>
        public static bool VerifyCopy(DirectoryInfo source, DirectoryInfo destination, bool recursive)
        {
            if (!destination.Exists)
            {
                return false;
            }
            foreach (FileInfo file in source.GetFiles())
            {
                var copy = new FileInfo(Path.Combine(destination.FullName, file.Name));
                if (!copy.Exists || copy.Length != file.Length)
                {
                    return false;
                }
            }
            if (recursive)
            {
                foreach (DirectoryInfo directory in source.GetDirectories())
                {
                    if (!VerifyCopy(directory, new DirectoryInfo(Path.Combine(destination.FullName, directory.Name)), true))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Whether a user-typed name can be used as one directory name: not empty, no path separators or
        /// other invalid characters, and not "." or "..".
        /// </summary>
        public static bool IsUserDirectoryOkay(string name)
        {
            return !string.IsNullOrWhiteSpace(name)
                && name.Trim() == name
                && name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) < 0;
        }

        /// <summary>
        /// path relative to baseDirectory, with forward slashes.
        /// </summary>
        public static string SimplifyRelativeDirectory(string path, string baseDirectory)
        {
            return Path.GetRelativePath(baseDirectory, path).Replace('\\', '/');
        }
    }
}

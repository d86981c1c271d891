using System;
using System.IO;

namespace OpTracker2.Constants
{
    public static class LocalStorageConstants
    {
        /// <summary>
        /// The app's own data folder: settings and block databases, logs.
        /// </summary>
        public static string PrivateFolderPath => CreateIfMissing(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "OpTracker2"));

        /// <summary>
        /// The shared folder where tile packs and operators.xml are dropped and troubleshooting
        /// copies are written.
        /// </summary>
        public static string PublicFolderPath => CreateIfMissing(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create), "OpTracker2"));

        private static string CreateIfMissing(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

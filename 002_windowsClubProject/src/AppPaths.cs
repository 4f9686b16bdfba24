/*
 * Gives every data folder and file a path under one root, resolved once on first use from the
 * MELVIZA_DATA_DIR environment variable or else the platform default, and creates the folders on
 * request.
 */
using System;
using System.IO;
using windowsClubProject.Platform;

namespace windowsClubProject
{
    public static class AppPaths
    {
        /// <summary>
        /// Null until Root is first read; after that every path stays fixed for the life of the
        /// process.
        /// </summary>
        private static string? root;

        public static string Root
        {
            get
            {
                if (root == null) { root = Resolve(); }
                return root;
            }
        }

        /// <summary>
        /// Built fresh from Root on each read.
        /// </summary>
        public static string Download => Path.Combine(Root, "Download");
        public static string Upload => Path.Combine(Root, "Upload");
        public static string Posted => Path.Combine(Root, "Posted");
        public static string Unmatched => Path.Combine(Root, "Unmatched");
        public static string Logs => Path.Combine(Root, "Logs");
        public static string UploadLogs => Path.Combine(Logs, "UploadLogs");

        public static string SettingsFile => Path.Combine(Root, "settings.json");

        public static string Database => Path.Combine(Root, "Database2.db");

        /// <summary>
        /// CreateDirectory does nothing for a folder that already exists, so this can run at every
        /// start.
        /// </summary>
        public static void EnsureFolders()
        {
            foreach (string folder in new[] { Root, Download, Upload, Posted, Unmatched, Logs, UploadLogs })
            {
                Directory.CreateDirectory(folder);
            }
        }

        private static string Resolve()
        {
            string? env = Environment.GetEnvironmentVariable("MELVIZA_DATA_DIR");
            // Trailing slashes are trimmed so Path.Combine joins cleanly; a blank or whitespace
            // value falls through to the platform default.
            if (!string.IsNullOrWhiteSpace(env)) { return env.TrimEnd('/', '\\'); }

            return PlatformServices.System.DefaultDataRoot();
        }
    }
}

/*
 * Keeps an installed copy of a program up to date with a published copy, using folders named by
 * the UpdateFolder and InstallFolder app settings. IsUpdateAvailable compares the version.txt in
 * each folder. DownloadUpdate copies the published folder into a Download folder beside the
 * application. Install then moves that folder's contents into the install folder. The Download
 * folder is the only state shared between calls, so Install needs a completed DownloadUpdate
 * before it, and each step reports its outcome as text through message.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;

namespace Sage.Sim.BootstrapClient.Logic
{
    /// <summary>
    /// Finds a newer version published in UpdateFolder, downloads it and installs it in InstallFolder.
    /// No call throws: a failure returns false with a message that says what failed.
    /// </summary>
    public static class Client
    {
        private const string VersionFile = "version.txt";

        private static string DownloadFolder
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Download");
            }
        }

        public static bool IsUpdateAvailable(out string message)
        {
            try
            {
                Version published = ReadVersion(GetFolder("UpdateFolder"), true);
                Version installed = ReadVersion(GetFolder("InstallFolder"), false);
                // A missing installed version.txt counts as older than any published version, so
                // the first run reports an update. Version compares field by field: 2.1 > 2.0, and
                // 2.0 == 2.0 gives no update, but 2.0.0 > 2.0 because an absent field counts as
                // lower.
                bool newer = installed == null || published > installed;
                message = (newer ? "Update available: version " : "No update: version ") + published +
                          " published, " + (installed == null ? "none" : installed.ToString()) + " installed";
                return newer;
            }
            catch (Exception ex)
            {
                message = "Update check failed: " + ex.Message;
                return false;
            }
        }

        public static bool DownloadUpdate(out string message)
        {
            try
            {
                // The folder is cleared first, so files from an earlier download that the new
                // version no longer contains are not installed with it.
                if (Directory.Exists(DownloadFolder))
                {
                    Directory.Delete(DownloadFolder, true);
                }
                Transfer(GetFolder("UpdateFolder"), DownloadFolder, false);
                // The version is read after the copy, so the message names what was actually
                // downloaded. If the published folder has no version.txt, this throws and the
                // download reports failure.
                message = "Downloaded version " + ReadVersion(DownloadFolder, true) + " to " + DownloadFolder;
                return true;
            }
            catch (Exception ex)
            {
                message = "Download failed: " + ex.Message;
                return false;
            }
        }

        public static bool Install(out string message)
        {
            try
            {
                string installFolder = GetFolder("InstallFolder");
                // The version is read before the move, because the move takes version.txt out of
                // DownloadFolder. This also makes Install fail at once when nothing has been
                // downloaded.
                Version version = ReadVersion(DownloadFolder, true);
                Transfer(DownloadFolder, installFolder, true);
                // Only empty folders remain after the move. Removing them means a later Install
                // without a new download fails instead of reinstalling.
                Directory.Delete(DownloadFolder, true);
                message = "Installed version " + version + " in " + installFolder;
                return true;
            }
            catch (Exception ex)
            {
                message = "Install failed: " + ex.Message;
                return false;
            }
        }

        private static string GetFolder(string key)
        {
            string value = ConfigurationSettings.AppSettings[key];
            if (String.IsNullOrEmpty(value))
            {
                throw new ConfigurationErrorsException("the setting " + key + " is missing");
            }
            // A relative value such as "installed" resolves under the application base. A rooted
            // value such as "/opt/app" is kept as it is, because Path.Combine drops the first part
            // when the second is rooted.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value);
        }

        /// <summary>
        /// Returns null when the file is missing and not required: nothing is installed yet.
        /// </summary>
        private static Version ReadVersion(string folder, bool required)
        {
            string path = Path.Combine(folder, VersionFile);
            if (!File.Exists(path))
            {
                if (required)
                {
                    throw new FileNotFoundException(path + " not found");
                }
                return null;
            }
            // Trimmed so that a trailing newline does not fail the parse.
            string text = File.ReadAllText(path).Trim();
            Version version;
            // TryParse needs two to four numeric fields, so "2" or "v2.0" are rejected here.
            if (!Version.TryParse(text, out version))
            {
                throw new FormatException("'" + text + "' in " + path + " is not a version");
            }
            return version;
        }

        /// <summary>
        /// Copies or moves a folder's files, subfolders first and version.txt last, so that a
        /// move cut short leaves the old version in place and the next check retries.
        /// </summary>
        private static void Transfer(string source, string target, bool move)
        {
            // Created first so that every file has a destination, including files in empty or new
            // subfolders.
            Directory.CreateDirectory(target);
            foreach (string folder in Directory.GetDirectories(source))
            {
                Transfer(folder, Path.Combine(target, Path.GetFileName(folder)), move);
            }
            // OrderBy is stable and false sorts before true, so version.txt comes last in its
            // folder. Subfolders were handled above, which puts the top-level version.txt after
            // every other file.
            foreach (string file in Directory.GetFiles(source).OrderBy(f => Path.GetFileName(f) == VersionFile))
            {
                string destination = Path.Combine(target, Path.GetFileName(file));
                if (move)
                {
                    // File.Move does not overwrite an existing file, so any file at the
                    // destination is deleted first. File.Delete does nothing when no file exists.
                    File.Delete(destination);
                    File.Move(file, destination);
                }
                else
                {
                    File.Copy(file, destination, true);
                }
            }
        }
    }
}

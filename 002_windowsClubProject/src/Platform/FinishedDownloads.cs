/*
 * Decides which Mk3 download files are finished and clears old ones out of the download folder.
 * IsFinishedMk3 reads a session's meta file, and CleanDownloadFolder uses it to move old finished
 * sessions to the unmatched folder before it deletes every other file older than MaxAge. Both
 * passes compare file times with the cut-off, so `now` is expected in local time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace windowsClubProject.Platform
{
    /// <summary>
    /// Finished Mk3 downloads that no swimmer was assigned to: recognising them, and clearing them
    /// out of the download folder.
    /// </summary>
    public static class FinishedDownloads
    {
        /// <summary>"* meta.bin" byte 1 that marks a finished download.</summary>
        public const byte Mk3FinishedP2 = 0x40;

        /// <summary>
        /// Whether a Mk3 file can be acted on without anyone at the screen:
        /// a swimmer session, or a finished download.
        /// </summary>
        public static bool Mk3ReadyToMove(int mode, bool downloadFinished)
        {
            // A swimmer session always qualifies. A download session qualifies only once it has
            // finished, and every other mode never does.
            return mode == (int)TimingMode.SWIM_SWIMMER || (mode == (int)TimingMode.SWIM_DOWNLOAD && downloadFinished);
        }

        /// <summary>
        /// Whether a downloaded "* meta.bin" says the control box finished with it: it has at least
        /// two bytes and byte 1 is <see cref="Mk3FinishedP2"/>.
        /// </summary>
        public static bool IsFinishedMk3(string metaFile)
        {
            try
            {
                if (!File.Exists(metaFile))
                {
                    return false;
                }
                byte[] meta = File.ReadAllBytes(metaFile);
                // Files shorter than two bytes, missing files and read errors all count as not
                // finished.
                return meta.Length >= 2 && meta[1] == Mk3FinishedP2;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Files older than this are left over.
        /// </summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(20);

        /// <summary>
        /// Old finished Mk3 sessions ("&lt;number&gt;meta.bin" with its "&lt;number&gt;.bin") are moved to
        /// the unmatched folder, so the watcher does not find them again and assign them to the next
        /// swimmer. Every other file older than <see cref="MaxAge"/> is deleted.
        /// </summary>
        public static List<(string glNumber, string movedTo, long size)> CleanDownloadFolder(string downloadDir,
            string unmatchedDir, DateTime now, out int deleted)
        {
            // With MaxAge at 20 minutes, the cut-off for 10:30 is 10:10. Only the meta file's
            // write time is checked, not the time of its .bin file.
            DateTime cutOff = now - MaxAge;
            var moved = new List<(string glNumber, string movedTo, long size)>();
            foreach (string metaFile in Directory.GetFiles(downloadDir, "*meta.bin").Where(f => File.Exists(f) && File.GetLastWriteTime(f) < cutOff))
            {
                string name = Path.GetFileName(metaFile);
                // "123meta.bin" gives "123" and the data file "123.bin". A file named exactly
                // "meta.bin" gives an empty number and is skipped.
                string glNumber = name.Substring(0, name.Length - "meta.bin".Length);
                string bin = Path.Combine(downloadDir, glNumber + ".bin");
                // The number must be all digits, the data file must exist and the meta file must
                // mark a finished download; anything else is left for the deletion pass.
                if (glNumber.Length == 0 || !glNumber.All(char.IsDigit) ||
                    !File.Exists(bin) || !IsFinishedMk3(metaFile))
                {
                    continue;
                }
                Directory.CreateDirectory(unmatchedDir);
                // The move target is "123_yyyyMMdd-HHmmss.bin", stamped with `now`. File.Move
                // throws if that file exists already, and that ends the clean.
                string destination = Path.Combine(unmatchedDir, glNumber + "_" + now.ToString("yyyyMMdd-HHmmss") + ".bin");
                long size = new FileInfo(bin).Length;
                File.Move(bin, destination);
                // The meta file is deleted after the move so that the watcher cannot pair it with
                // a data file again.
                File.Delete(metaFile);
                moved.Add((glNumber, destination, size));
            }
            deleted = 0;
            // The moved sessions are gone by now. Every other file older than the cut-off is
            // deleted, including unfinished sessions and stray files.
            foreach (string file in Directory.GetFiles(downloadDir).Where(f => File.Exists(f) && File.GetLastWriteTime(f) < cutOff))
            {
                File.Delete(file);
                deleted++;
            }
            return moved;
        }
    }
}

/*
 * Deletes the files in a folder tree, adding freed bytes and failures to counters the caller owns,
 * and formats byte counts for messages. Wipe clears a folder's files, recurses into its
 * subfolders, and then optionally removes the folder itself.
 */
using System;
using System.IO;

namespace Ixrovo
{
    internal static class Files
    {
        // Deletes files in a folder (including subfolders); the folder itself stays unless removeDir is set.
        public static void Wipe(string dir, bool removeDir, DateTime? olderThan, ref long bytes, ref int skipped)
        {
            if (!Directory.Exists(dir)) return;
            string[] files;
            // A folder that can't be listed counts as one skipped item, and nothing under it is
            // touched.
            try { files = Directory.GetFiles(dir); }
            catch { skipped++; return; }
            foreach (string f in files)
            {
                try
                {
                    var fi = new FileInfo(f);
                    // Files newer than the cutoff are left in place and are not counted as
                    // skipped.
                    if (olderThan != null && fi.LastWriteTime > olderThan.Value) continue;
                    long size = fi.Length;
                    if ((fi.Attributes & FileAttributes.ReadOnly) != 0) fi.Attributes = FileAttributes.Normal;
                    fi.Delete();
                    bytes += size;
                }
                catch { skipped++; }
            }
            string[] dirs;
            try { dirs = Directory.GetDirectories(dir); } catch { return; }
            foreach (string d in dirs)
            {
                try
                {
                    var di = new DirectoryInfo(d);
                    if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue;   // don't follow links
                    // A subfolder newer than the cutoff is skipped whole, along with everything
                    // inside it.
                    if (olderThan != null && di.LastWriteTime > olderThan.Value) continue;
                }
                catch { continue; }
                Wipe(d, true, olderThan, ref bytes, ref skipped);
            }
            // The non-recursive delete only succeeds on an emptied folder. Otherwise the folder
            // stays and the error is ignored.
            if (removeDir) { try { Directory.Delete(dir, false); } catch { } }
        }

        public static string Size(long bytes)
        {
            // 3,000,000 bytes gives "3 MB" and 1,610,612,736 gives "1.5 GB". Only gigabytes keep a
            // decimal.
            if (bytes >= 1024L * 1024 * 1024) return (bytes / 1073741824.0).ToString("0.0") + " GB";
            if (bytes >= 1024L * 1024) return (bytes / 1048576.0).ToString("0") + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("0") + " KB";
            return bytes + " bytes";
        }
    }
}

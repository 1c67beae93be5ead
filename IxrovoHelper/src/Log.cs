using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Ixrovo
{
    /// <summary>
    /// One log file per program run or per user, shared by the Helper and Setup. Logging never
    /// throws, and lines from several threads are written one at a time.
    /// </summary>
    internal static class Log
    {
        private static readonly object Gate = new object();

        public static string Folder { get; private set; }
        public static string FilePath { get; private set; }

        /// <summary>Raised with each line as it is written; Setup shows the live log through it.</summary>
        public static event Action<string> Written;

        public static void Start(string folder, string fileName)
        {
            lock (Gate)
            {
                Folder = folder;
                FilePath = Path.Combine(folder, fileName);
                try { Directory.CreateDirectory(folder); } catch { }
            }
        }

        public static void Info(string text) { Write("INFO ", text); }
        public static void Warn(string text) { Write("WARN ", text); }
        public static void Error(string text) { Write("ERROR", text); }
        public static void Error(string text, Exception e) { Write("ERROR", text + ": " + (e == null ? "" : e.ToString())); }

        private static void Write(string level, string text)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + text;
            Action<string> written;
            lock (Gate)
            {
                // Before Start there is no file yet; the line still reaches Written.
                try { if (FilePath != null) File.AppendAllText(FilePath, line + Environment.NewLine, new UTF8Encoding(false)); }
                catch { }
                written = Written;
            }
            try { if (written != null) written(line); }
            catch { }
        }

        /// <summary>The file's last n lines, for a help request; "" when there is no log.</summary>
        public static string Tail(int n)
        {
            lock (Gate)
            {
                try { return FilePath == null || !File.Exists(FilePath) ? "" : string.Join(Environment.NewLine, File.ReadAllLines(FilePath).Reverse().Take(n).Reverse()); }
                catch { return ""; }
            }
        }
    }
}

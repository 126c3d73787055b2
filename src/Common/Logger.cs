using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// Plain text log file shared by the deploy tools. Each line is flushed at once, and the file
    /// is opened for appending and shared, since an upgrade's child installer writes the same
    /// file while its parent has it open. Lines logged before InitLogAtPath are kept and written
    /// when the file is opened.
    /// </summary>
    public static class Logger
    {
        private static readonly object sLock = new object();
        private static readonly StringBuilder sPending = new StringBuilder();
        private static readonly int sProcessId = Process.GetCurrentProcess().Id;
        private static FileStream sStream;
        private static string sTag = "";

        public static void InitLogAtPath(string path, string tag)
        {
            lock (sLock)
            {
                sTag = tag;
                sStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                Write(sPending.ToString());
                sPending.Length = 0;
            }
        }

        public static void Info(string msg)
        {
            Log("INFO", msg);
        }

        public static void Info(string fmt, params object[] args)
        {
            Log("INFO", string.Format(fmt, args));
        }

        public static void Error(string msg)
        {
            Log("ERROR", msg);
        }

        public static void Error(string fmt, params object[] args)
        {
            Log("ERROR", string.Format(fmt, args));
        }

        private static void Log(string level, string msg)
        {
            lock (sLock)
            {
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}:{3} {4}: {5}{6}",
                    DateTime.Now, sTag, sProcessId,
                    System.Threading.Thread.CurrentThread.ManagedThreadId, level, msg, Environment.NewLine);
                if (sStream == null)
                {
                    sPending.Append(line);
                    return;
                }
                Write(line);
            }
        }

        private static void Write(string text)
        {
            // Another process may have appended since the last write, so every write goes to the
            // current end of the file.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            sStream.Seek(0, SeekOrigin.End);
            sStream.Write(bytes, 0, bytes.Length);
            sStream.Flush();
        }
    }
}

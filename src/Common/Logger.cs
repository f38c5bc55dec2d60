/*
 * Appends timestamped, tagged lines to one log file shared by all callers. Each write holds a lock
 * so that lines from different threads do not mix. Calls made before InitLogAtPath sets the path
 * are dropped.
 */
using System;
using System.IO;

namespace BrilaLix.renviNo.Common
{
    public static class Logger
    {
        private static string sLogPath;
        private static string sTag;
        private static object sLock = new object();

        public static void InitLogAtPath(string path, string tag)
        {
            // Creates the parent folder so that AppendAllText can create the file on first write.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            sLogPath = path;
            sTag = tag;
        }

        public static void Info(string fmt, params object[] args)
        {
            Write("INFO", fmt, args);
        }

        public static void Error(string fmt, params object[] args)
        {
            Write("ERROR", fmt, args);
        }

        public static void Error(string msg, Exception ex)
        {
            // Null args send the exception text through unformatted, so braces in a stack trace
            // cause no FormatException.
            Write("ERROR", msg + ": " + ex.ToString(), null);
        }

        public static void Debug(string fmt, params object[] args)
        {
            Write("DEBUG", fmt, args);
        }

        // Without args the message is written as it is, since it may carry braces.
        private static void Write(string level, string fmt, object[] args)
        {
            if (sLogPath == null)
            {
                return;
            }
            string msg = (args == null || args.Length == 0) ? fmt : string.Format(fmt, args);
            lock (sLock)
            {
                // Each line has the form "<time with milliseconds> <tag> <LEVEL>: <message>".
                File.AppendAllText(sLogPath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}{4}",
                    DateTime.Now, sTag, level, msg, Environment.NewLine));
            }
        }
    }
}

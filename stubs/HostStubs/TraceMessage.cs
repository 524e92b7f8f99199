// Stand-in: the host's tracing library. Writes each message with its time and level to standard
// error, and also to the file named by the settings key TraceLog when it is set.
using System;
using System.IO;

namespace ManagedCommon.Utils.Tracing
{
    public static class TraceMessage
    {
        private static readonly object writeLock = new object();

        public static void Info(string message) { Write("INFO", message); }

        public static void Warning(string message) { Write("WARN", message); }

        public static void Error(string message) { Write("ERROR", message); }

        private static void Write(string level, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}", DateTime.Now,
                System.Threading.Thread.CurrentThread.ManagedThreadId, level, message);
            string logFile = ManagedConfigEngine.Settings.Get("TraceLog");
            lock (writeLock)
            {
                Console.Error.WriteLine(line);
                if (logFile.Length > 0)
                    File.AppendAllText(logFile, line + Environment.NewLine);
            }
        }
    }
}

using System;
using System.Collections;
using System.IO;
using System.Text;

namespace Common
{
    /// <summary>
    /// 日志: appends timestamped lines to text files under a log folder, one file per type, name and day.
    /// </summary>
    public class Log
    {
        public enum LogType { Hardware, Process, Partial, ConsoleErrolog, DataBaseErrolog, WriteReadmeLog }

        private static readonly Log ins = new Log();
        private static readonly object fileLock = new object();

        /// <summary>
        /// Folder of the log files; the host may set another.
        /// </summary>
        public static string LogFolder = Path.Combine(AppContext.BaseDirectory, "Log");

        public static Log GetIns()
        {
            return ins;
        }

        public void WriteErrorLog(Exception ex, LogType type)
        {
            Append(type, "", new[] { ex.ToString() });
        }

        public void WriteReadmeLog(ICollection lines, LogType type, string name = "")
        {
            Append(type, name, lines);
        }

        private static void Append(LogType type, string name, IEnumerable lines)
        {
            StringBuilder sb = new StringBuilder();
            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            foreach (object line in lines)
            {
                sb.AppendLine(time + " " + line);
            }
            string file = Path.Combine(LogFolder, string.Format("{0}{1}_{2:yyyyMMdd}.log", type, name, DateTime.Now));
            lock (fileLock)
            {
                Directory.CreateDirectory(LogFolder);
                File.AppendAllText(file, sb.ToString());
            }
        }
    }
}

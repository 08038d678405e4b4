namespace NorviVo
{
    using System;
    using System.IO;

    /// <summary>
    /// Log lines of the EBICS part: WriteLog to a file the caller names, DebugLog to the debug
    /// trace in the exe's log folder.
    /// </summary>
    internal static class ClassLogger
    {
        internal static void WriteLog(string logLine, string logFile)
        {
            string dir = Path.GetDirectoryName(logFile);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.AppendAllText(logFile, string.Format("{0} - {1}\r\n", DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss"), logLine));
        }

        internal static void DebugLog(string logLine)
        {
            string exeDir = Path.GetDirectoryName(typeof(ClassLogger).Assembly.Location);
            WriteLog(logLine, Path.Combine(exeDir, "log", "NorviVo.Debug.Log.Txt"));
        }
    }
}

using System;

namespace PelteTor.Logger
{
    /// <summary>
    /// 日志: one line per call on the console, with the time and the level.
    /// </summary>
    public static class Log
    {
        public static void Info(string msg)
        {
            Write("INFO", msg);
        }

        public static void Error(string msg)
        {
            Write("ERROR", msg);
        }

        public static void Error(Exception ex)
        {
            Write("ERROR", ex.Message + ex.InnerException + ex.StackTrace);
        }

        private static void Write(string level, string msg)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}");
        }
    }
}

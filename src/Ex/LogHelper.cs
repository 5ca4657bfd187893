/*
 * Appends lines with a timestamp and level tag to one file a day. Init returns the single shared
 * instance, and the three public methods differ only in the tag they write.
 */
using System;
using System.IO;

namespace Melvenor.ScanApp.Ex
{
    /// <summary>
    /// The log: one file a day in the Log folder beside the program, one instance shared by all threads.
    /// </summary>
    public class LogHelper
    {
        private static readonly LogHelper instance = new LogHelper();

        private readonly string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");

        public static LogHelper Init()
        {
            return instance;
        }

        public void WriterLog(string text)
        {
            Write("INFO", text);
        }

        public void WriteDetailLog(string text)
        {
            Write("DETAIL", text);
        }

        public void WriterErrorLog(string text)
        {
            Write("ERROR", text);
        }

        private void Write(string level, string text)
        {
            // Locking the one instance keeps lines from concurrent threads whole and in order. The
            // folder is created on every write, so a removed folder is made again for the next
            // line.
            lock (this)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {text}{Environment.NewLine}");
            }
        }
    }
}

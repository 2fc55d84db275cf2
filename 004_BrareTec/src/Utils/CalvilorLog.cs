/*
 * Appends one line per call to calvilor.log: local time, level, title, then content. Info and
 * Error differ only in the level written.
 */
using BelvaRex;
using System;
using System.IO;

namespace BrareTec.Utils
{
    /// <summary>
    /// Appends to calvilor.log in the plug-in's AppData folder.
    /// </summary>
    class CalvilorLog
    {
        public static void Info(object content, string title)
        {
            write(CalvilorLogLevel.Info, content, title);
        }

        public static void Error(object content, string title)
        {
            write(CalvilorLogLevel.Error, content, title);
        }

        private static void write(CalvilorLogLevel level, object content, string title)
        {
            // The log goes in the parent folder of PluginTmpDir, which is created first because
            // AppendAllText does not create folders.
            string dir = Path.GetDirectoryName(CalvilorPath.PluginTmpDir);
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "calvilor.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {title} {content}{Environment.NewLine}");
        }
    }
}

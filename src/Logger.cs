/*
 * Appends text lines to a per-day log file in a Logs folder beside the entry assembly, and offers
 * a helper that re-encodes a string from one code page to another.
 */
using System;
using System.IO;
using System.Text;

namespace Updater.Database.Data
{
    public class Logger
    {
        public string LogFileName { get; set; }

        public Logger(){}
        public Logger(string FileName)
        {
            LogFileName = FileName;
        }

        /// <summary>
        /// Each access builds a new Logger for Logs\yyyy_MM_dd\Logger.log under the entry
        /// assembly's folder and creates that day's folder if it is missing; nothing is cached.
        /// </summary>
        public static Logger Instanse
        {
            get
            {
                String _CurrentPath = System.IO.Path.Combine(new FileInfo(System.Reflection.Assembly.GetEntryAssembly().Location).Directory.ToString(), "Logs", System.DateTime.Now.ToString("yyyy_MM_dd"));
                if (!System.IO.Directory.Exists(_CurrentPath)) System.IO.Directory.CreateDirectory(_CurrentPath);
                return new Logger(System.IO.Path.Combine(_CurrentPath, "Logger.log"));
            }
        }

        public void WriteLine(string Text)
        {
            // Each call opens the file, appends one line in the system default encoding and closes
            // the file again.
            System.IO.File.AppendAllLines(LogFileName, new string[] { Text }, Encoding.Default);
        }

        public static string ConvertCodePage(Encoding SrcPage, Encoding ResPage, string SrcString)
        {
            byte[] SrcBytes = SrcPage.GetBytes(SrcString);
            byte[] ResBytes = Encoding.Convert(SrcPage, ResPage, SrcBytes);
            return ResPage.GetString(ResBytes);
        }

        public void ClearLogFile()
        {
            if(File.Exists(LogFileName)) File.Delete(LogFileName);
        }
    }
}

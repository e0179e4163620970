using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using SYNEBEX_Service;

namespace AlvaBex
{
    /// <summary>
    /// One timestamped line to the log box and, when [Settings] Logging is on, to Logs\: one file,
    /// or with EnableDayLog a file per weekday that a new day starts afresh.
    /// </summary>
    internal static class Logger
    {
        public static int Logging { get; set; }
        public static TextBox LogTextBox { get; set; }
        public static string AppPath { get; set; } = Application.StartupPath;
        /// <summary>Also names the settings file (IniHelper.AppIniPath), so it is set before the first read.</summary>
        public static string AppName { get; set; } = "SYNEBEX_Service";

        public static void Write(string text, bool newLineBefore)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": " + text;
            TextBox box = LogTextBox;
            if (box != null)
            {
                string entry = (newLineBefore && box.TextLength > 0 ? Environment.NewLine : "") + line + Environment.NewLine;
                if (box.InvokeRequired) box.BeginInvoke(new Action(() => box.AppendText(entry)));
                else box.AppendText(entry);
            }
            if (Logging <= 0) return;

            string folder = Path.Combine(AppPath, "Logs");
            string file = Path.Combine(folder, AppName + "_Log.txt");
            try
            {
                if (AppState.DayLogging)
                {
                    file = Path.Combine(folder, AppName + "_" + DateTime.Now.ToString("dddd", new CultureInfo("en-US")) + "_DayLog.txt");
                    if (AppState.LastDayLogDate != DateHelper.IntDate)
                    {
                        AppState.LastDayLogDate = DateHelper.IntDate;
                        File.Delete(file);
                    }
                }
                Directory.CreateDirectory(folder);
                File.AppendAllText(file, (newLineBefore ? Environment.NewLine : "") + line + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}

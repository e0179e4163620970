/*
 * Entry point: it opens the result ini file, sets up WinForms rendering, adds a last-resort
 * handler for out-of-memory crashes and runs MainForm. It forces the process to end once the
 * form's message loop returns.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace WS2
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // Created before the form exists, so every later Globals call that reads or writes
            // results has an ini object.
            Globals.myIniFile = new IniFile(Globals.ResultFileName);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Only OutOfMemoryException is handled. It appends one timestamped line to
            // oom_crash.txt in the working directory and terminates at once; other unhandled
            // exceptions pass through unchanged.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                if (e.ExceptionObject is OutOfMemoryException)
                {
                    try { File.AppendAllText("oom_crash.txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " OUT OF MEMORY\r\n"); }
                    catch { }
                    Environment.FailFast("Out of memory");
                }
            };

            // Blocks until the main form closes and the message loop ends.
            Application.Run(new MainForm());
            // Ends the process even while the Playwright driver connection is still being closed:
            // under Mono that close can wait for itself.
            Environment.Exit(0);
        }

    }
}

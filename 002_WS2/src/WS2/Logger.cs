/*
 * Writes timestamped log lines to a per-process file in a Logs folder beside the executable, and
 * mirrors each line into an optional WinForms text box. Init stores the box. Log formats the line
 * and, when Globals.Logging is positive, writes it to disk under a shared lock. It then appends
 * the line to the box on the UI thread. File failures go to a daily error file and are not thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace WS2
{
    public static class Logger
    {
        /// <summary>
        /// Held for the whole file step, so only one thread at a time creates the folder or writes
        /// the log and error files.
        /// </summary>
        static readonly object _lock = new object();
        static TextBox _logTextBox;

        static string LogDir { get => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs"); }
        /// <summary>
        /// ProcessNumber keeps each process on its own file, e.g. ProcessNumber 3 gives
        /// Logs\DebugLog3.txt.
        /// </summary>
        static string LogFile { get => Path.Combine(LogDir, "DebugLog" + Globals.ProcessNumber + ".txt"); }

        /// <summary>
        /// Until this is called, or if it is given null, Log only writes to files.
        /// </summary>
        public static void Init(TextBox textBox)
        {
            _logTextBox = textBox;
        }

        public static void Log(string message)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + message;

            // This flag gates only the file output; the text box below is updated either way.
            if (Globals.Logging > 0)
            {
                lock (_lock)
                {
                    // Folder errors are swallowed; if the folder is missing, the write below fails
                    // and takes the error path.
                    try { Directory.CreateDirectory(LogDir); } catch { }

                    // While KeepLogs is false, the log is overwritten with this single line, and
                    // KeepLogs is then set so later calls append. The first successful write
                    // therefore starts a fresh file.
                    if (Globals.KeepLogs)
                    {
                        try
                        {
                            File.AppendAllText(LogFile, line + Environment.NewLine, Encoding.UTF8);
                        }
                        catch (Exception ex)
                        {
                            // The fallback error file is per process and per day. If writing it
                            // also fails, the message is lost without an exception.
                            try
                            {
                                string errFile = Path.Combine(LogDir, "ErrorLog" + Globals.ProcessNumber + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
                                string errLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                               + "  [WRITE ERROR] " + ex.GetType().Name + ": " + ex.Message
                                               + Environment.NewLine + "  Original message: " + line + Environment.NewLine;
                                File.AppendAllText(errFile, errLine, Encoding.UTF8);
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        try
                        {
                            File.WriteAllText(LogFile, line + Environment.NewLine, Encoding.UTF8);
                            Globals.KeepLogs = true;
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                string errFile = Path.Combine(LogDir, "ErrorLog" + Globals.ProcessNumber + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
                                string errLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                               + "  [WRITE ERROR on first log write] " + ex.GetType().Name + ": " + ex.Message
                                               + Environment.NewLine + "  Original message: " + line + Environment.NewLine;
                                File.AppendAllText(errFile, errLine, Encoding.UTF8);
                            }
                            catch { }
                        }
                    }
                }
            }

            if (_logTextBox == null)
                return;

            // Log can run on worker threads. BeginInvoke queues the append on the control's thread
            // without waiting, so the caller never blocks on the UI.
            if (_logTextBox.InvokeRequired)
            {
                _logTextBox.BeginInvoke(new Action(() => AppendLine(line)));
            }
            else
            {
                AppendLine(line);
            }
        }

        static void AppendLine(string line)
        {
            _logTextBox.AppendText(line + Environment.NewLine);
            // Moving the caret to the end before scrolling keeps the newest line in view.
            _logTextBox.SelectionStart = _logTextBox.Text.Length;
            _logTextBox.ScrollToCaret();
        }
    }
}

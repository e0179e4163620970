using System;
using System.Diagnostics;
using System.Linq;

namespace AlvaBex
{
    internal static class ProcessHelper
    {
        /// <summary>The running process whose main window has this title, or null.</summary>
        public static Process FindProcessByWindowTitle(string title)
        {
            return Process.GetProcesses().FirstOrDefault(p =>
            {
                try { return p.MainWindowTitle == title; }
                catch (InvalidOperationException) { return false; }
            });
        }

        public static void ProcessTerminate(int pid)
        {
            try
            {
                Process.GetProcessById(pid).Kill();
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }
    }
}

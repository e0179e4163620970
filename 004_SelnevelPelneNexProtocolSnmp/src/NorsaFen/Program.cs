using System;
using System.Reflection;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Diagnostics;

namespace NorsaFen
{
    static class Program
    {
        static void Main()
        {
            try
            {
                // If the application is run in interactive mode (e.g. with a double click)
                // it will install the service with the command line utility "ManageInstaller"
                if (Environment.UserInteractive)
                {
                    // Run interactively, the executable installs itself as a service by passing
                    // its own path to the installer helper; nothing is started in this mode.
                    ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                }
                else
                {
                    // If the application is run normally (as a service), it will be started as a service
                    ServiceBase[] ServicesToRun;
                    ServicesToRun = new ServiceBase[]
                    {
                        new Service1()
                    };
                    ServiceBase.Run(ServicesToRun);
                }
            }
            catch (Exception ex)
            {
                // Only the message text is logged, so the stack trace is lost, and the process
                // exits afterwards.
                Logger.WriteToEventLog("Unexpected error: " + ex.Message, EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// Writes to the Windows Application log under one fixed source. Failures to create the
        /// source or write the entry propagate as exceptions.
        /// </summary>
        public class Logger
        {
            private const string EventSource = "NorsaFen";
            private const string LogName = "Application";

            public static void WriteToEventLog(string message, EventLogEntryType type)
            {
                // Create the source if it doesn't exist (must run as admin the first time)
                if (!EventLog.SourceExists(EventSource))
                {
                    EventLog.CreateEventSource(EventSource, LogName);
                }

                using (EventLog eventLog = new EventLog(LogName))
                {
                    eventLog.Source = EventSource;
                    eventLog.WriteEntry(message, type);
                }
            }
        }
    }
}

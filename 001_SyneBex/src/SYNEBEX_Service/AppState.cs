namespace SYNEBEX_Service
{
    /// <summary>
    /// Process-wide state for the SYNEBEX background service, held as static properties.
    /// </summary>
    internal static class AppState
    {
        /// <summary>The SQLite local store connection.</summary>
        public static System.Data.SQLite.SQLiteConnection Conn { get; set; }

        /// <summary>Maximum days allowed since a device's last contact.</summary>
        public static int MaxDaysSinceLastContact { get; set; }

        /// <summary>Days between reads.</summary>
        public static int ReadIntervalDays { get; set; }

        /// <summary>Minutes after which a running process is treated as timed out.</summary>
        public static int ProcessTimeOutMinutes { get; set; }

        /// <summary>Concurrent-process limit.</summary>
        public static int MaxProcesses { get; set; }

        /// <summary>Minutes before an errored device is retried.</summary>
        public static int ErrorRetryMinutes { get; set; }

        /// <summary>Days a device is retried after its first error before the error becomes final.</summary>
        public static int RetryDaysBeforeFinalError { get; set; }

        // Per-device error limits.
        public static int MaxErrors { get; set; }
        /// <summary>
        /// These limits are read and enforced elsewhere. Here they start at zero.
        /// </summary>
        public static int MaxOfflineErrors { get; set; }
        public static int MaxLMErrors { get; set; }
        public static int MaxSigningErrors { get; set; }

        /// <summary>Minutes of inactivity before the UI closes.</summary>
        public static int CloseAfterInactiveMinutes { get; set; }

        /// <summary>Auto onboarding flag.</summary>
        public static int UseAutoOnboarding { get; set; }

        /// <summary>Days of inactivity after which an entry is deleted.</summary>
        public static int DeleteAfterInactiveDays { get; set; }

        /// <summary>
        /// String settings start empty rather than null, so callers can compare them without a null
        /// check.
        /// </summary>
        public static string WSFilename { get; set; } = "";
        public static string WSIniName { get; set; } = "";
        public static string WSEXEName { get; set; } = "";
        public static string WSResultName { get; set; } = "";
        public static string WSName { get; set; } = "";
        public static string OnboardingFolder { get; set; } = "";
        public static string OnboardingCommandFile { get; set; } = "";

        /// <summary>Which service window is open.</summary>
        public static string OpenServiceWindow { get; set; } = "";

        public static bool DeliveryMessage { get; set; }

        /// <summary>Last activity timestamp.</summary>
        public static string LastActionTime { get; set; } = "";

        /// <summary>Last executed command.</summary>
        public static string ExCommand { get; set; } = "";

        /// <summary>The SIM number for the next on-device process.</summary>
        public static string Sim { get; set; } = "";

        // SysLog: the syslog listener and the per-event log settings.
        public static string SysLogServer { get; set; } = "";
        /// <summary>
        /// The port and facility are kept as strings and are not validated here.
        /// </summary>
        public static string SysLogPort { get; set; } = "";
        public static string SysLogFacilityNo { get; set; } = "";
        public static string SysLogStartStopService { get; set; } = "";
        public static string SysLogAddedDevice { get; set; } = "";
        public static string SysLogStartedEnrollment { get; set; } = "";
        public static string SysLogSuccessfulEnrollment { get; set; } = "";
        public static string SysLogEnrollmentError { get; set; } = "";
        public static string SysLogExceededMaxDaysSinceLastContact { get; set; } = "";
        public static string SysLogServiceError { get; set; } = "";

        /// <summary>
        /// Day the day log entry was last written.
        /// </summary>
        public static string LastDayLogDate { get; set; } = "";

        /// <summary>
        /// Whether day logging is on.
        /// </summary>
        public static bool DayLogging { get; set; }

    }
}

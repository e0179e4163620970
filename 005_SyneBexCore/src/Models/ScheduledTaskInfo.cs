namespace SyneBex.Core.Models
{
    /// <summary>
    /// One scheduled task entry.
    /// </summary>
    public sealed class ScheduledTaskInfo
    {
        /// <summary>The arguments the task runs with.</summary>
        public string Arguments { get; set; }

        /// <summary>When the task first fires.</summary>
        public System.DateTime StartBoundary { get; set; }

        /// <summary>How often the task fires.</summary>
        public ScheduledTaskFrequency Frequency { get; set; }
    }
}

namespace SyneBex.Core.Models
{
    /// <summary>The states of a Windows service.</summary>
    public enum ServiceState
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}

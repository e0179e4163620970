namespace SyneBex.Core.Models
{
    /// <summary>The states of a Windows service.</summary>
    public enum ServiceState
    {
        Stopped = 1,
        Running = 4
    }
}

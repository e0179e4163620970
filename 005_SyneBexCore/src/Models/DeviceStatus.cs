namespace SyneBex.Core.Models
{
    /// <summary>
    /// The status numbers SYNEBEX_Service writes to LCMDevices.Status.
    /// </summary>
    public enum DeviceStatus
    {
    }
}

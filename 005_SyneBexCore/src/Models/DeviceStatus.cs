namespace SyneBex.Core.Models
{
    /// <summary>
    /// The status numbers SYNEBEX_Service writes to LCMDevices.Status.
    /// </summary>
    public enum DeviceStatus
    {
        New = 0,
        CertificatesValid = 1,
        OneCertificateValid = 2,
        Warning = 3,
        NoContact = 4,
        WorkflowEnded = 5,
        Error = 6,
        Finished = 7,
        Retrying = 8
    }
}

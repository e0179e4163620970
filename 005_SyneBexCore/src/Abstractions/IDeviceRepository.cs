namespace SyneBex.Core.Abstractions
{
    /// <summary>
    /// The device store (LCMDevices) that DeviceCsvImporter adds to.
    /// </summary>
    public interface IDeviceRepository
    {
        /// <summary>The common name is the duplicate key of the store.</summary>
        bool CommonNameExists(string commonName);

        /// <summary>Adds one device; <paramref name="auto"/> is set when its command file exists.</summary>
        void Import(string hostname, string commonName, string commandFile, string serialNumber,
            string lastContact, bool auto, string deviceType);
    }
}

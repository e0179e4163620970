namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// The minimal settings API the licence state needs.
    /// </summary>
    public interface ILicenceSettings
    {
        /// <summary>
        /// Returns defaultValue when the key is absent.
        /// </summary>
        string Read(string key, string defaultValue);
        void Write(string key, string value);
    }
}

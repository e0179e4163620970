namespace SyneBex.Core.Abstractions
{
    /// <summary>
    /// An INI file handed in by the caller: one value per section and key.
    /// </summary>
    public interface IIniFile
    {
        /// <summary>Returns <paramref name="defaultValue"/> when the key is missing.</summary>
        string Read(string section, string key, string defaultValue);

        void Write(string section, string key, string value);
    }
}

using System;
using SyneBex.Core.Abstractions;

namespace SyneBex.Core.Licensing.Adapters
{
    /// <summary>
    /// Persists the licence record through <see cref="IIniFile"/>, under its own section.
    /// </summary>
    public sealed class IniLicenceSettings : ILicenceSettings
    {
        /// <summary>
        /// The section the record lives under, separate from the application's own sections.
        /// </summary>
        public const string Section = "Licence";

        private readonly IIniFile _ini;

        /// <summary>Creates the store over the application's INI file.</summary>
        public IniLicenceSettings(IIniFile ini)
        {
            if (ini == null)
            {
                throw new ArgumentNullException("ini");
            }

            _ini = ini;
        }

        /// <inheritdoc />
        public string Read(string key, string defaultValue)
        {
            // A null default is passed as empty, so callers never see null from a missing entry.
            // Whether the INI layer itself can return null depends on IIniFile.
            return _ini.Read(Section, key, defaultValue ?? string.Empty);
        }

        /// <inheritdoc />
        public void Write(string key, string value)
        {
            // Null is written as empty, so clearing a field and writing null store the same thing.
            _ini.Write(Section, key, value ?? string.Empty);
        }
    }
}

/*
 * Holds runtime settings with their defaults: the database name SYNEBEX.db, a 60-minute task
 * interval and a 6000 ms code-integrity timeout.
 */
using System;

namespace SyneBex.Core
{
    public sealed class AppOptions
    {
        public string DatabaseName { get; set; } = "SYNEBEX.db";
        public string DatabasePath { get; set; }
        public int TaskIntervalMinutes { get; set; } = 60;
        public int CodeIntegrityTimeoutMs { get; set; } = 6000;
        public string CodeIntegrityVerification { get; set; } = "";
        public bool EnableEmcApi { get; set; }

        /// <summary>
        /// Integrity checks stay on unless the setting equals "Disabled" in any letter case, so the
        /// empty default and a null value both leave it enabled.
        /// </summary>
        public bool CodeIntegrityEnabled =>
            !String.Equals(CodeIntegrityVerification, "Disabled", StringComparison.OrdinalIgnoreCase);
    }
}

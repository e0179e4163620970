using System;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// What is kept in the per-installation settings store about the licence.
    /// </summary>
    public sealed class LicenceRecord
    {
        /// <summary>The licence key as stored (grouped in four groups of four), or an empty string when none has been keyed in.</summary>
        public string Key { get; set; }

        /// <summary>When the trial began, or NULL when it has not been started on this installation.</summary>
        public DateTime? TrialStarted { get; set; }

        /// <summary>When a valid key was recorded, or NULL while the installation runs on a trial.</summary>
        public DateTime? ActivatedAt { get; set; }

        /// <summary>True when the stored record failed its integrity check.</summary>
        public bool IsTampered { get; set; }

        /// <summary>True when nothing licence related is present: no key, no start and no activation.</summary>
        public bool IsEmpty
        {
            // IsTampered is ignored here, so a tampered record can still be empty.
            get { return string.IsNullOrEmpty(Key) && !TrialStarted.HasValue && !ActivatedAt.HasValue; }
        }
    }
}

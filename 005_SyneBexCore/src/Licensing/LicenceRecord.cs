using System;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// What is recorded about one installation's licensing position.
    /// </summary>
    public sealed class LicenceRecord
    {
        /// <summary>The recorded key.</summary>
        public string Key { get; set; }

        /// <summary>
        /// When the trial was first recorded, in UTC.
        /// </summary>
        public System.Nullable<System.DateTime> TrialStarted { get; set; }

        /// <summary>When activation succeeded, in UTC; <c>null</c> until then.</summary>
        public System.Nullable<System.DateTime> ActivatedAt { get; set; }

        /// <summary>True when the stored state no longer matches its guard.</summary>
        public bool IsTampered { get; set; }

        /// <summary>True when nothing has ever been recorded.</summary>
        public bool IsEmpty
        {
            // A record counts as empty only when all three fields are absent. The store treats
            // such a record with no guard as never licensed rather than tampered.
            get { return string.IsNullOrEmpty(Key) && !TrialStarted.HasValue && !ActivatedAt.HasValue; }
        }
    }
}

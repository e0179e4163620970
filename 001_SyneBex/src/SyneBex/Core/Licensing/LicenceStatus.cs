namespace SyneBex.Core.Licensing
{
    /// <summary>The state of the installation, as LicenceService reports it.</summary>
    public sealed class LicenceStatus
    {
        /// <summary>
        /// The constructor is internal, so only the licensing code can produce a status.
        /// </summary>
        internal LicenceStatus(LicenceState state, string installationId, int daysRemaining, int version, bool storedKeyRejected)
        {
            State = state;
            InstallationId = installationId;
            DaysRemaining = daysRemaining;
            Version = version;
            StoredKeyRejected = storedKeyRejected;
        }

        /// <summary>The state the installation is in.</summary>
        public LicenceState State { get; private set; }

        /// <summary>The installation ID as displayed.</summary>
        public string InstallationId { get; private set; }

        /// <summary>Whole days left in the trial, rounded up; zero unless the state is TRIAL RUNNING.</summary>
        public int DaysRemaining { get; private set; }

        /// <summary>Licence salt version of the key in use when the state is ACTIVATED, otherwise zero.</summary>
        public int Version { get; private set; }

        /// <summary>True when the installation is on a trial but a key is stored, so the refusal of that key can be reported rather than left to look like the trial's.</summary>
        public bool StoredKeyRejected { get; private set; }

        /// <summary>True when the service may do its work: a valid key, or a trial that has not run out.</summary>
        public bool IsUsable
        {
            // Tampered and TrialExpired are the states that make the installation unusable.
            get { return State == LicenceState.Activated || State == LicenceState.TrialRunning; }
        }

        /// <summary>True when the build carries the public DEMO salts, so that anyone holding them could mint keys.</summary>
        public bool UsesDemoSalt
        {
            // This reads the build's salts and not anything about this installation, so every
            // status returns the same value.
            get { return LicenceSalts.UsesDemoSalt; }
        }
    }
}

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// Where this installation stands for licensing.
    /// </summary>
    public enum LicenceState
    {
        /// <summary>Inside the seven-day trial, with no valid key recorded.</summary>
        TrialRunning,

        /// <summary>The trial has lapsed and no valid key is recorded.</summary>
        TrialExpired,

        /// <summary>A key matching this installation is recorded.</summary>
        Activated,

        /// <summary>The stored state no longer matches its guard.</summary>
        Tampered
    }

    /// <summary>
    /// The current licensing position.
    /// </summary>
    public sealed class LicenceStatus
    {
        /// <summary>
        /// Only LicenceService builds these, so DaysRemaining and Version are filled only in the
        /// states where they mean something.
        /// </summary>
        internal LicenceStatus(LicenceState state, string installationId, int daysRemaining, int version, bool storedKeyRejected)
        {
            State = state;
            InstallationId = installationId;
            DaysRemaining = daysRemaining;
            Version = version;
            StoredKeyRejected = storedKeyRejected;
        }

        /// <summary>Where the installation stands.</summary>
        public LicenceState State { get; }

        /// <summary>The installation identifier to show and to match keys against.</summary>
        public string InstallationId { get; }

        /// <summary>Whole days left in the trial, rounded up; meaningful only while <see cref="LicenceState.TrialRunning"/>.</summary>
        public int DaysRemaining { get; }

        /// <summary>
        /// The salt version the key verified against; meaningful only while <see cref="LicenceState.Activated"/>.
        /// </summary>
        public int Version { get; }

        /// <summary>
        /// True when a key was recorded but no longer verifies against this installation, so the screen
        /// can say why this install is showing as a trial.
        /// </summary>
        public bool StoredKeyRejected { get; }

        /// <summary>True when the installation may run as normal (activated or still in trial).</summary>
        public bool IsUsable
        {
            // TrialExpired and Tampered are the unusable states.
            get { return State == LicenceState.Activated || State == LicenceState.TrialRunning; }
        }

        /// <summary>
        /// True while the executable still carries a demo salt. Forwards to
        /// <see cref="LicenceSalts.UsesDemoSalt"/>.
        /// </summary>
        public bool UsesDemoSalt
        {
            get { return LicenceSalts.UsesDemoSalt; }
        }
    }
}

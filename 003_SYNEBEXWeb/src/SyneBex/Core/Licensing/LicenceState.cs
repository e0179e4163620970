namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// The four states the common licence handshake resolves to.
    /// </summary>
    public enum LicenceState
    {
        /// <summary>The trial is running.</summary>
        TrialRunning = 0,
        /// <summary>The trial has ended.</summary>
        TrialExpired = 1,
        /// <summary>The stored key verified.</summary>
        Activated = 2,
        /// <summary>A key is stored but does not verify on this device.</summary>
        Tampered = 3
    }
}

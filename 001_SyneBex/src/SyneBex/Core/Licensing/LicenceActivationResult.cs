namespace SyneBex.Core.Licensing
{
    /// <summary>What happened when a licence key was submitted.</summary>
    public sealed class LicenceActivationResult
    {
        /// <summary>
        /// Status is null on failure, and Problem is None on success.
        /// </summary>
        internal LicenceActivationResult(bool succeeded, LicenceKeyProblem problem, LicenceStatus status)
        {
            Succeeded = succeeded;
            Problem = problem;
            Status = status;
        }

        /// <summary>True when the key was accepted and stored.</summary>
        public bool Succeeded { get; private set; }

        /// <summary>Why the key was refused, or None when it was accepted.</summary>
        public LicenceKeyProblem Problem { get; private set; }

        /// <summary>The status after a successful activation, or NULL when the key was refused.</summary>
        public LicenceStatus Status { get; private set; }
    }
}

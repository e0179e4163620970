namespace SyneBex.Core.Licensing
{
    /// <summary>Outcome of checking a licence key against an installation.</summary>
    public sealed class LicenceKeyCheck
    {
        /// <summary>
        /// The constructor is private so that a result can only be a success with a version or a
        /// failure with a problem.
        /// </summary>
        private LicenceKeyCheck(bool isValid, int version, LicenceKeyProblem problem)
        {
            IsValid = isValid;
            Version = version;
            Problem = problem;
        }

        /// <summary>True when the key matches the one derived for the installation.</summary>
        public bool IsValid { get; private set; }

        /// <summary>Salt version the key was made with, taken from its first hex digit; zero when the key was refused.</summary>
        public int Version { get; private set; }

        /// <summary>Reason the key was refused, or None when it was accepted.</summary>
        public LicenceKeyProblem Problem { get; private set; }

        internal static LicenceKeyCheck Succeeded(int version)
        {
            return new LicenceKeyCheck(true, version, LicenceKeyProblem.None);
        }

        internal static LicenceKeyCheck Failed(LicenceKeyProblem problem)
        {
            // A failure always carries version zero, so Version cannot tell a refused key from a
            // refused version 0 key.
            return new LicenceKeyCheck(false, 0, problem);
        }
    }
}

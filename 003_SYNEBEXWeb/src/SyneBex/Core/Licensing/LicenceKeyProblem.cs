namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// Why a licence key was rejected.
    /// </summary>
    public enum LicenceKeyProblem
    {
        /// <summary>
        /// None means the key was accepted; every other value names the reason it failed.
        /// </summary>
        None = 0,
        Length = 1,
        Characters = 2,
        UnknownVersion = 3,
        DoesNotMatch = 4
    }
}

namespace SyneBex.Core.Models
{
    /// <summary>
    /// The outcome of sending an email.
    /// </summary>
    public sealed class MailSendResult
    {
        /// <summary>
        /// The constructor is private, so every result comes from Ok or Failed and Success always
        /// agrees with how it was built.
        /// </summary>
        private MailSendResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        /// <summary>True when sending succeeded.</summary>
        public bool Success { get; }

        /// <summary>The operator message.</summary>
        public string Message { get; }

        /// <summary>A successful result.</summary>
        public static MailSendResult Ok()
        {
            // A success still carries a non-null message, so callers can show Message without a
            // null check.
            return new MailSendResult(true, "OK");
        }

        /// <summary>A failed result with an operator message.</summary>
        public static MailSendResult Failed(string message)
        {
            // The message is stored as given; a null here is passed on to whoever shows it.
            return new MailSendResult(false, message);
        }
    }
}

/*
 * Carries one outgoing mail's data. To, Subject, Body and AttachmentPath start as null, while the
 * device and error fields start as empty strings, so only those fields can be read without a null
 * check.
 */
using System;

namespace SyneBex.Core.Models
{
    public sealed class MailSendRequest
    {
        /// <summary>Address or comma-separated list.</summary>
        public string To { get; set; }

        public string Subject { get; set; }
        public string Body { get; set; }

        /// <summary>Absolute path to an attachment.</summary>
        public string AttachmentPath { get; set; }

        public string HostName { get; set; } = String.Empty;
        public string CommonName { get; set; } = String.Empty;
        public string SerialNumber { get; set; } = String.Empty;

        public string WarningLevel { get; set; } = String.Empty;
        public string ErrorMessage { get; set; } = String.Empty;
    }
}

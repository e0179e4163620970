using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// Reads and writes a <see cref="LicenceRecord"/> through <see cref="ILicenceSettings"/>, and tells
    /// tampered state apart from state that was never written.
    /// </summary>
    public sealed class LicenceStore
    {
        // Entry names; a rename would orphan every installation's record.
        private const string KeyEntry = "LicenceKey";
        /// <summary>
        /// The timestamp entries hold text in TimestampFormat; an empty entry means not set.
        /// </summary>
        private const string TrialEntry = "TrialStarted";
        private const string ActivatedEntry = "ActivatedAt";
        private const string GuardEntry = "Guard";

        /// <summary>
        /// This has one-second precision and a literal Z. Timestamps go through this format both
        /// when stored and when hashed into the guard, so sub-second parts never affect the guard.
        /// </summary>
        private const string TimestampFormat = "yyyy-MM-ddTHH:mm:ssZ";

        /// <summary>16 hex characters.</summary>
        private const int GuardLength = 16;

        private readonly ILicenceSettings _settings;

        /// <summary>Creates a store over a backend the caller supplies.</summary>
        public LicenceStore(ILicenceSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            _settings = settings;
        }

        /// <summary>
        /// Reads the record for an installation and checks its guard.
        /// </summary>
        /// <remarks>
        /// **A guard mismatch only matters when something was supposedly recorded.** An empty record with
        /// an empty guard is a machine that has simply never been licensed; only a record that claims to
        /// exist *without* a matching guard is reported as tampered.
        /// </remarks>
        public LicenceRecord Load(string installationId)
        {
            LicenceRecord record = new LicenceRecord
            {
                Key = _settings.Read(KeyEntry, string.Empty) ?? string.Empty,
                TrialStarted = ParseTimestamp(_settings.Read(TrialEntry, string.Empty)),
                ActivatedAt = ParseTimestamp(_settings.Read(ActivatedEntry, string.Empty))
            };

            string storedGuard = _settings.Read(GuardEntry, string.Empty) ?? string.Empty;

            // A store that was never written has neither fields nor a guard, and is not tampered.
            if (record.IsEmpty && storedGuard.Length == 0)
            {
                return record;
            }

            // A record with fields but no guard, or a guard but no fields, fails this comparison
            // and is marked tampered.
            if (!string.Equals(ComputeGuard(installationId, record), storedGuard, StringComparison.Ordinal))
            {
                record.IsTampered = true;
            }

            return record;
        }

        /// <summary>
        /// Writes the record and stamps it with its guard.
        /// </summary>
        public void Save(string installationId, LicenceRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            // The guard is written last, after the fields it covers. If a write fails in between,
            // the next Load sees a guard mismatch.
            _settings.Write(KeyEntry, record.Key ?? string.Empty);
            _settings.Write(TrialEntry, FormatTimestamp(record.TrialStarted));
            _settings.Write(ActivatedEntry, FormatTimestamp(record.ActivatedAt));
            _settings.Write(GuardEntry, ComputeGuard(installationId, record));
        }

        /// <summary>
        /// All three fields, installation-bound, derived from the <i>normalised</i> key - so punctuation,
        /// spaces and case cannot change the guard for the same state. Eight bytes of HMAC.
        /// </summary>
        private static string ComputeGuard(string installationId, LicenceRecord record)
        {
            // The fields are joined with "|" in a fixed order. Reordering them or changing the
            // leading tag makes every existing guard mismatch.
            string material = string.Join("|", new[]
            {
                "JALNOLIO-GUARD-V1",
                InstallationId.Normalize(installationId),
                CrockfordBase32.Fold(record.Key ?? string.Empty),
                FormatTimestamp(record.TrialStarted),
                FormatTimestamp(record.ActivatedAt)
            });

            using (HMACSHA256 hmac = new HMACSHA256(LicenceSalts.GuardSalt()))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(material));
                StringBuilder sb = new StringBuilder(GuardLength);
                // Only the first 8 of the 32 HMAC bytes are used, giving 16 hex characters
                // (GuardLength).
                for (int i = 0; i < 8; i++)
                {
                    sb.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
                }

                return sb.ToString();
            }
        }

        private static string FormatTimestamp(DateTime? value)
        {
            // A timestamp that is not already UTC is converted before formatting, so storage and
            // guard always use UTC.
            return value.HasValue ? value.Value.ToUniversalTime().ToString(TimestampFormat, CultureInfo.InvariantCulture) : string.Empty;
        }

        private static DateTime? ParseTimestamp(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            DateTime parsed;
            // The value must match the format exactly. Anything else reads as null, as if never
            // set, which then usually causes a guard mismatch.
            if (!DateTime.TryParseExact(
                text.Trim(),
                TimestampFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out parsed))
            {
                return null;
            }

            return parsed;
        }
    }
}

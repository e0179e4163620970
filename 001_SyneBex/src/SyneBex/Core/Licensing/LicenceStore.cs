using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// Persists the licence record through ILicenceSettings.
    ///
    /// The record is written with a guard computed over its contents and the installation ID, so that an edited
    /// record reads back as tampered. Anyone able to edit the settings store can still delete the record outright.
    /// </summary>
    public sealed class LicenceStore
    {
        private const string KeyEntry = "LicenceKey";
        private const string TrialEntry = "TrialStarted";
        private const string ActivatedEntry = "ActivatedAt";
        private const string GuardEntry = "Guard";
        private const string TimestampFormat = "yyyy-MM-ddTHH:mm:ssZ";
        private const int GuardLength = 16;

        private readonly ILicenceSettings _settings;

        public LicenceStore(ILicenceSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            _settings = settings;
        }

        /// <summary>
        /// Reads the record and checks it. A record that names a key or holds a timestamp but no guard, or whose guard does not match its contents, comes back with IsTampered set.
        /// </summary>
        public LicenceRecord Load(string installationId)
        {
            // An unparsable timestamp reads as null. It then fails the guard unless the stored
            // timestamp was empty.
            LicenceRecord record = new LicenceRecord
            {
                Key = _settings.Read(KeyEntry, string.Empty) ?? string.Empty,
                TrialStarted = ParseTimestamp(_settings.Read(TrialEntry, string.Empty)),
                ActivatedAt = ParseTimestamp(_settings.Read(ActivatedEntry, string.Empty)),
            };
            string guard = _settings.Read(GuardEntry, string.Empty) ?? string.Empty;

            // A fully empty record with no guard counts as a fresh installation, not as tampered.
            // A deleted record therefore also reads as fresh.
            if (record.IsEmpty && guard.Length == 0)
            {
                return record;
            }

            // The guard is recomputed from the parsed values, so it is reformatting that must
            // round-trip rather than the raw text.
            if (!string.Equals(ComputeGuard(installationId, record), guard, StringComparison.Ordinal))
            {
                record.IsTampered = true;
            }
            return record;
        }

        /// <summary>
        /// Writes the record and the guard computed over it.
        /// </summary>
        public void Save(string installationId, LicenceRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");

            _settings.Write(KeyEntry, record.Key ?? string.Empty);
            _settings.Write(TrialEntry, FormatTimestamp(record.TrialStarted));
            _settings.Write(ActivatedEntry, FormatTimestamp(record.ActivatedAt));
            // The guard is written last. If writing stops partway, the next Load sees a mismatch
            // and reports tampering.
            _settings.Write(GuardEntry, ComputeGuard(installationId, record));
        }

        /// <summary>
        /// HMAC-SHA256 over the installation ID and the record, keyed with the guard salt, cut to 16 hex characters.
        /// </summary>
        private static string ComputeGuard(string installationId, LicenceRecord record)
        {
            // The installation ID is inside the guard, so a record copied to another installation
            // fails there.
            string material = string.Join("|", new string[]
            {
                "JALNOLIO-GUARD-V1",
                InstallationId.Normalize(installationId),
                CrockfordBase32.Fold(record.Key ?? string.Empty),
                FormatTimestamp(record.TrialStarted),
                FormatTimestamp(record.ActivatedAt),
            });

            using (HMACSHA256 hmac = new HMACSHA256(LicenceSalts.GuardSalt()))
            {
                byte[] digest = hmac.ComputeHash(Encoding.UTF8.GetBytes(material));
                StringBuilder hex = new StringBuilder(GuardLength);
                // The first 8 digest bytes give 16 hex characters.
                for (int i = 0; i < GuardLength / 2; i++)
                {
                    hex.Append(digest[i].ToString("X2", CultureInfo.InvariantCulture));
                }
                return hex.ToString();
            }
        }

        private static string FormatTimestamp(DateTime? value)
        {
            if (!value.HasValue) return string.Empty;
            // The format has whole seconds only. Sub-second parts are dropped, which
            // ParseTimestamp mirrors.
            return value.Value.ToUniversalTime().ToString(TimestampFormat, CultureInfo.InvariantCulture);
        }

        private static DateTime? ParseTimestamp(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;

            DateTime parsed;
            // The parse treats the text as UTC and returns a UTC time, matching FormatTimestamp's
            // Z suffix.
            if (!DateTime.TryParseExact(text.Trim(), TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
            {
                return null;
            }
            return parsed;
        }
    }
}

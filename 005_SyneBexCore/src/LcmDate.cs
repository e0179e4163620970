using System;
using System.Globalization;

namespace SyneBex.Core
{
    public static class LcmDate
    {
        public const string FullFormat = "yyyy-MM-dd HH:mm:ss";
        public const string DateOnlyFormat = "yyyy-MM-dd";

        /// <summary>
        /// Exact stored formats are tried first, so "2024-03-05" is never read as 3 May under a
        /// culture that puts the day first.
        /// </summary>
        static readonly string[] StoredFormats = { FullFormat, DateOnlyFormat };

        /// <summary>
        /// Local time, not UTC.
        /// </summary>
        public static string Now() => Format(DateTime.Now);

        public static string Today() => FormatDateOnly(DateTime.Now);

        public static string Yesterday() => Format(DateTime.Now.AddDays(-1));

        public static string Format(DateTime value)
        {
            return value.ToString(FullFormat, CultureInfo.InvariantCulture);
        }

        public static string FormatDateOnly(DateTime value)
        {
            return value.ToString(DateOnlyFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Normalises a value to the full format, or empty if the value cannot be parsed.
        /// </summary>
        public static string ToStoredDate(string value)
        {
            DateTime parsed;
            return TryParse(value, out parsed) ? Format(parsed) : String.Empty;
        }

        /// <summary>Normalises a value to yyyy-MM-dd, or empty if the value cannot be parsed.</summary>
        public static string ToStoredDateOnly(string value)
        {
            DateTime parsed;
            return TryParse(value, out parsed) ? FormatDateOnly(parsed) : String.Empty;
        }

        public static bool TryParse(string stored, out DateTime value)
        {
            value = default(DateTime);
            // Null, empty and whitespace-only values fail without trying any format.
            if (String.IsNullOrWhiteSpace(stored))
                return false;

            // After the exact formats, the current culture is tried before the invariant one, so
            // the outcome for an ambiguous value depends on the machine's regional settings.
            return DateTime.TryParseExact(stored, StoredFormats, CultureInfo.InvariantCulture,
                       DateTimeStyles.None, out value)
                || DateTime.TryParse(stored, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)
                || DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
        }

        /// <summary>
        /// Render a stored last-contact value for display. Dates in the future are marked with
        /// a leading "D".
        /// </summary>
        public static string FormatLastContact(string lastContact)
        {
            // Both sides are yyyy-MM-dd, so an ordinal comparison orders them as dates. For
            // example, if today is 2024-05-01, a stored date of 2024-05-02 is shown as "D
            // 2024-05-02".
            string stored = ToStoredDateOnly(lastContact);
            // A value that cannot be parsed compares as empty, is never greater than today, and so
            // is returned as "".
            return String.CompareOrdinal(stored, Today()) > 0 ? "D " + stored : ToStoredDate(lastContact);
        }
    }
}

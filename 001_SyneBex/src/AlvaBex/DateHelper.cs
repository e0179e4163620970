using System;

namespace AlvaBex
{
    internal static class DateHelper
    {
        public static string IntNow => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        public static string IntDate => DateTime.Today.ToString("yyyy-MM-dd");

        public static string ConvertXToIntDate(string dateStr, string separator = "-", bool withTime = true)
        {
            if (!DateTime.TryParse(dateStr, out DateTime dt))
            {
                return dateStr;
            }

            if (!withTime)
            {
                return dt.ToString($"yyyy{separator}MM{separator}dd");
            }
            else
            {
                return dt.ToString($"yyyy{separator}MM{separator}dd HH:mm:ss");
            }
        }

        public static string ConvertXToIntDate(DateTime dt, string separator = "-", bool withTime = true)
        {
            if (!withTime)
            {
                return dt.ToString($"yyyy{separator}MM{separator}dd");
            }
            else
            {
                return dt.ToString($"yyyy{separator}MM{separator}dd HH:mm:ss");
            }
        }

        public static string ConvertXToIntDateNoTime(string dateStr, string separator = "-")
        {
            return ConvertXToIntDate(dateStr, separator, false);
        }

        public static string ConvertToIntDate(string germanDate, string separator = "-")
        {
            if (!germanDate.Contains(".")) return germanDate;
            return ConvertXToIntDate(germanDate, separator, true);
        }

        public static string ConvertToIntDateNoTime(string germanDate, string separator = "-")
        {
            if (!germanDate.Contains(".")) return germanDate;
            return ConvertXToIntDate(germanDate, separator, false);
        }

        public static string ConvertToGermanDate(string intDate)
        {
            if (!intDate.Contains("-")) return intDate;
            if (!DateTime.TryParse(intDate, out DateTime dt)) return intDate;
            return dt.ToString("dd.MM.yyyy");
        }

        // German date format
        public static string GermanDate => DateTime.Today.ToString("dd.MM.yyyy");
        public static string GermanTime => DateTime.Now.ToString("HH:mm:ss");

        public static string ConvertEnglishToSystemDate(string dateStr)
        {
            string[] engMonths = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
            
            DateTime test;
            if (DateTime.TryParse(dateStr, out test))
            {
                // If it parses properly it's already in a format the system understands.
                return dateStr;
            }

            for (int i = 0; i < 12; i++)
            {
                DateTime testDate = new DateTime(2000, i + 1, 1);
                string sysMonth = testDate.ToString("MMM");

                dateStr = System.Text.RegularExpressions.Regex.Replace(
                    dateStr, 
                    engMonths[i], 
                    sysMonth, 
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            return dateStr;
        }

        public static string GetEnglishWeekDay(int dayNum)
        {
            string[] weekDays = { "", "sun", "mon", "tue", "wed", "thu", "fri", "sat" };
            if (dayNum < 1 || dayNum > 7) return "";
            return weekDays[dayNum];
        }

        public static int DiffDays(string date1, string date2)
        {
            if (!DateTime.TryParse(date1, out DateTime d1)) return 0;
            if (!DateTime.TryParse(date2, out DateTime d2)) return 0;

            return (int)(d2 - d1).TotalDays;
        }

        public static int DiffMinutes(string time1, string time2)
        {
            if (!DateTime.TryParse(time1, out DateTime t1)) return 0;
            if (!DateTime.TryParse(time2, out DateTime t2)) return 0;

            return (int)(t2 - t1).TotalMinutes;
        }

        public static string DateAddDays(int days, DateTime baseDate)
        {
            return ConvertXToIntDate(baseDate.AddDays(days), "-", true);
        }

        public static bool IsDateLessOrEqualToday(string dateStr)
        {
            if (!DateTime.TryParse(dateStr, out DateTime dt)) return false;
            return dt.Date <= DateTime.Today;
        }

        public static bool IsDateBeforeToday(string dateStr)
        {
            if (!DateTime.TryParse(dateStr, out DateTime dt)) return false;
            return dt.Date < DateTime.Today;
        }
    }
}

/*
 * Static date helpers that turn DateTime values into fixed-format strings using the "en" culture.
 * Null or MinValue inputs become empty strings, and parsed text is re-rendered as day/month/year.
 * It also holds regex patterns and a placeholder for day/month/year input, plus moment.js format
 * tokens for client-side display. ReceiptProcessBill uses FormatDateForSQL to build its yyyy-MM-dd
 * date parameter.
 */
using System;
using System.Globalization;

namespace CYTEVIO
{
    public static class QXDate
    {
        public static string DefCalendar = "en";
        /// <summary>
        /// Matches one- or two-digit day 1–31 and month 1–12 separated by / or ., followed by a
        /// four-digit year whose leading pair comes from a fixed set.
        /// </summary>
        public static string DefDatePattern = @"([1-9]|0[1-9]|[12][0-9]|3[01])[\/.]([1-9]|0[1-9]|1[012])[\/.](19|20|24|25)[0-9]{2}";
        public static string DefPlaceholder = "dd/mm/yyyy";


        public static string FormatDateTime(DateTime? dateTime)
        {
            // Null and DateTime.MinValue both count as "no date" and give an empty string.
            if (!dateTime.HasValue || !dateTime.HasValue || dateTime.Value == DateTime.MinValue)
            {
				return "";
            }
            // Day-first with a 24-hour clock; the fixed culture keeps output independent of the
            // machine's regional settings.
            return (dateTime.Value.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.CreateSpecificCulture("en")));
        }

        public static string FormatDate(DateTime? dateTime)
        {
            if (!dateTime.HasValue || !dateTime.HasValue || dateTime.Value == DateTime.MinValue)
            {
                return "";
            }
			return (dateTime.Value.ToString("dd/MM/yyyy", CultureInfo.CreateSpecificCulture("en")));
        }

		public static string FormatDateString(string dateText, string format = "")
		{
			// Null or empty text returns an empty string instead of reaching ParseExact.
			if (string.IsNullOrEmpty(dateText))
            {
				return "";
            }
			// Without a format, the input must be exactly yyyy-MM-dd HH:mm:ss; any mismatch makes
			// ParseExact throw FormatException.
			string actualFormat = string.IsNullOrEmpty(format) ? "yyyy-MM-dd HH:mm:ss" : format;

			return (FormatDate(DateTime.ParseExact(dateText, actualFormat, CultureInfo.CreateSpecificCulture("en"))));
		}

		public static string Pattern()
        {
            // Same day/month shape as DefDatePattern, but with its own set of allowed year
            // prefixes.
            return @"([1-9]|0[1-9]|[12][0-9]|3[01])[\/.]([1-9]|0[1-9]|1[012])[\/.](19|20|21)[0-9]{2}";
        }


        public static string FormatDateForInput(DateTime dateTime)
        {
            // Year-first output without time, for date input fields.
            return (dateTime.ToString("yyyy-MM-dd", CultureInfo.CreateSpecificCulture("en")));
		}

		public static string FormatDateForSQL(DateTime dateTime, bool time = false)
		{
			// The time flag switches between date only and date with 24-hour time.
			return (dateTime.ToString(time ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", CultureInfo.CreateSpecificCulture("en")));
		}

        public static string JsFormatDate()
        {
            // Returns a moment.js format token rather than a .NET pattern.
            return "ll"; // momentjs format
        }

        public static string JsFormatDateTime()
        {
            return "ll LT"; // momentjs format
        }
    }

}

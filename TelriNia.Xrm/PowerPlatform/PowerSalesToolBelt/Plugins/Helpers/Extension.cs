namespace TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Helpers
{
    using System;
    using System.Globalization;
    /// <summary>
    /// Class holding the extension methods to performed on some standard .NET Objects.
    /// </summary>
    static class Extension
    {
        /// <summary>
        /// Extension to .Net Core data class to convert the date time in javascript format.
        /// </summary>
        /// <param name="date">Input date value.</param>
        /// <returns>Returns the javascript datetime format string.</returns>
        public static string ToJavascriptTimestamp(this DateTime date)
        {
            // The epoch has Unspecified kind. Only its ticks are used, which are those of UTC
            // midnight.
            DateTime Jan1st1970 = new DateTime(1970, 1, 1);
            // ToUniversalTime treats a Local or Unspecified date as local time. For example,
            // 1970-01-01T00:00:01Z gives 1000 ms.
            TimeSpan diff = new TimeSpan(date.ToUniversalTime().Ticks - Jan1st1970.Ticks);
            // The offset is always written as +0000 because the milliseconds are already UTC.
            return "/Date(" + diff.TotalMilliseconds.ToString(CultureInfo.InvariantCulture) + "+0000)/";
        }

        /// <summary>
        /// Extension to string to convert the javascript datetime format into .NET date time.
        /// </summary>
        /// <param name="jsonInput">Input the javascript datetime format string.</param>
        /// <returns>Returns the .NET format date time.</returns>
        public static DateTime FromJSONTimestamp(this string jsonInput)
        {
            // "/Date(1000+0100)/" becomes "1000+0100".
            jsonInput = jsonInput.Replace("/Date(", "").Replace(")/", "");
            long baseTime = 0;
            long offset = 0;

            // An index of 0 means the sign leads the number, as in a date before 1970, so it is
            // not treated as an offset below; the last '-' is the offset's, if there is one.
            int signIndexAfterEpoch = jsonInput.IndexOf("+");
            int signIndexBeforeEpoch = jsonInput.LastIndexOf("-");

            if (signIndexAfterEpoch > 0)
            {
                baseTime = long.Parse(jsonInput.Substring(0, signIndexAfterEpoch));
                // "+0100" parses to 100, and dividing by 100 gives 1 hour.
                offset = long.Parse(jsonInput.Substring(signIndexAfterEpoch)) / 100;
            }
            else if (signIndexBeforeEpoch > 0)
            {
                baseTime = long.Parse(jsonInput.Substring(0, signIndexBeforeEpoch));
                // A "-" after the digits parses as a negative value, so "-0200" gives -2 hours.
                offset = long.Parse(jsonInput.Substring(signIndexBeforeEpoch)) / 100;
            }
            else
            {
                // With no offset, the whole string must be a number of milliseconds or long.Parse
                // throws.
                baseTime = long.Parse(jsonInput);
            }


            // The milliseconds are already UTC, so the offset only names the writer's zone. For
            // "1000+0100" the result is 1970-01-01 00:00:01 UTC.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(baseTime);
        }
    }
}

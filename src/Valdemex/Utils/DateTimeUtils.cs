using System;
using System.Globalization;

namespace Valdemex.Utils
{
    public static class DateTimeUtils
    {
        /// <summary>
        /// ISO 8601 in UTC, e.g. "2024-05-01T13:45:00Z".
        /// </summary>
        public static string GetIso8601DateTimeUtc(DateTime dateTime)
        {
            return dateTime.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Formats a date as yyyy-MM-dd and drops the time of day.
 */
using System;

namespace skill.adept
{
    static class DateExtended
    {
        public static string ToString(DateTime date)
        {
            return date.ToString("yyyy-MM-dd");
        }
    }
}

/*
 * Formats TimeSpans as HH:mm text and joins two of them into a range such as "08:00-17:30".
 */
using System;

namespace SCM.WMS7.Service.Common
{
    public static class TimeSpanExtensions
    {
        public static string ToTimeFrame(this TimeSpan ts1, TimeSpan ts2, string delimiter = "-")
        {
            return ToTimeFormat(ts1) + delimiter + ToTimeFormat(ts2);
        }

        public static string ToTimeFormat(this TimeSpan ts)
        {
            // Only the Hours and Minutes components are used, so days and seconds are dropped:
            // 1.02:05:30 gives "02:05".
            return $"{(ts.Hours.ToString().PadLeft(2, '0'))}:{(ts.Minutes.ToString().PadLeft(2, '0'))}";
        }
    }
}

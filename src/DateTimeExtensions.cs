using System;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// DateTime(Ext) 
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// These format fragments are combined by the methods below into custom DateTime format
        /// strings.
        /// </summary>
        private static readonly string yearFormat = "yyyy";
        private static readonly string monthFormat = "MM";
        private static readonly string dayFormat = "dd";
        private static readonly string hourFormat = "HH";
        private static readonly string minuteFormat = "mm";
        private static readonly string secondFormat = "ss";

        /// <summary>
        /// 将一个时间转换为一天的起止时间
        /// </summary>
        /// <param name="dt"></param>
        /// <returns>0:当天开始时间,1:当天结束时间</returns>
        public static DateTime[] ToPeriod(this DateTime dt)
        {
            // Returns the start of the day and one minute before midnight. For 2018-05-31 14:20
            // that gives 00:00 and 23:59 of that day, so seconds within the last minute fall
            // outside the end bound.
            DateTime startTime = dt.Date;
            return new DateTime[] { startTime, startTime.AddDays(1).AddMinutes(-1) };
        }

        /// <summary>
        /// 将时间范围（DateTime）根据分隔符转换时间范围格式 11:10-13:10
        /// </summary>
        /// <param name="date"></param>
        /// <param name="delimiter"></param>
        /// <returns></returns>
        public static string ToMinute(this DateTime date, string delimiter = ":")
        {
            // With the default ":" delimiter the format string is "HH:mm", giving 24-hour time
            // such as "13:10".
            return date.ToString(string.Format("{0}{2}{1}", hourFormat, minuteFormat, delimiter));
        }

        /// <summary>
        /// 获取全天的时间段：00：00-24：00
        /// </summary>
        /// <returns></returns>
        public static string GetAllDayMinutePeriod(this DateTime date)
        {
            // The result is a fixed literal and does not depend on the date passed in.
            return "00:00-24:00";
        }

        /// <summary>
        /// 是否全天时间段
        /// </summary>
        /// <param name="date"></param>
        /// <param name="timePeriod"></param>
        /// <returns></returns>
        public static bool IsAllDayMinutePeriod(this DateTime date, string timePeriod)
        {
            // Only an exact, case-sensitive match of "00:00-24:00" counts as the all-day period.
            return date.GetAllDayMinutePeriod().Equals(timePeriod);
        }

        /// <summary>
        /// 将日期格式化为年月日 (Convert DateTime to Date USE CN?: 2018-5-31)
        /// </summary>
        /// <param name="date"></param>
        /// <param name="delimiter">分隔符，默认("-")</param>
        /// <returns></returns>
        public static string ToDate(this DateTime date, string delimiter = "-")
        {
            // With the default delimiter this builds "yyyy-MM-dd". Month and day are zero-padded,
            // so the result looks like 2018-05-31.
            return date.ToString(string.Format("{0}{3}{1}{3}{2}", yearFormat, monthFormat, dayFormat, delimiter));
        }

        /// <summary>
        /// 将日期格式化为年月日时分秒 (Convert DateTime to Date USE CN?: 2018-5-31)
        /// </summary>
        /// <param name="date"></param>
        /// <param name="delimiter">分隔符，默认("-")</param>
        /// <returns></returns>
        public static string ToDateTime(this DateTime date, string delimiter = "-", string delimiter2 = ":")
        {
            // With the defaults this builds "yyyy-MM-dd HH:mm:ss", for example 2018-05-31
            // 13:10:05.
            return date.ToString(string.Format("{0}{3}{1}{3}{2} {4}{7}{5}{7}{6}", yearFormat, monthFormat, dayFormat, delimiter, hourFormat, minuteFormat, secondFormat, delimiter2));
        }

        /// <summary>
        /// 比较时间是否过期（过期为True）
        /// </summary>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        /// <returns></returns>
        public static bool IsExpired(this DateTime d1, DateTime d2)
        {
            // Returns true when d1 is strictly earlier than d2. Equal times are not expired.
            return d1 < d2;
        }

        /// <summary>
        /// 比较时间是否过期（过期为True）
        /// </summary>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        /// <param name="totalSecond"></param>
        /// <param name="forwardSecond">提前N秒判断是否过期</param>
        /// <returns></returns>
        public static bool IsExpiredSecond(this DateTime d1, DateTime d2, int totalSecond, int forwardSecond = 0)
        {
            // Moves d1 forward by totalSecond minus forwardSecond seconds before comparing. With
            // totalSecond 60 and forwardSecond 10, d1 expires once d2 is more than 50 seconds
            // after it.
            return d1.AddSeconds(totalSecond - forwardSecond) < d2;
        }

        /// <summary>
        /// 比较时间是否过期（过期为True）
        /// </summary>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        /// <param name="totalSecond"></param>
        /// <param name="forwardSecond">提前N秒判断是否过期</param>
        /// <returns></returns>
        public static bool IsExpiredMilliseconds(this DateTime d1, DateTime d2, int totalSecond, int forwardSecond = 0)
        {
            // The difference is added as milliseconds, not seconds, even though the parameters are
            // named in seconds.
            return d1.AddMilliseconds(totalSecond - forwardSecond) < d2;
        }

        /// <summary>
        /// 截取到日期的某一段
        /// </summary>
        /// <param name="date"></param>
        /// <param name="component"></param>
        /// <returns></returns>
        public static DateTime Round(this DateTime date, DateTimeComponent component)
        {
            // Starts from midnight and then adds back components according to the ordinal of
            // component. Ordinal 0 keeps the date only, 1 also keeps the hour, and 2 or more also
            // keeps the minute. Seconds are always dropped.
            DateTime result = date.Date;
            for (int i = 1; i <= component.Ordinal(); i++)
            {
                if (i == 1)
                {
                    result = result.AddHours(date.Hour);
                }
                else if (i == 2)
                {
                    result = result.AddMinutes(date.Minute);
                }
            }
            return result;
        }

        /// <summary>
        /// 当前日期所在的季度
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static int Quarter(this DateTime date)
        {
            // Integer division maps months 1-3 to quarter 1 and so on. For May: (5-1)/3+1 = 2.
            return (date.Month - 1) / 3 + 1;
        }
    }
}

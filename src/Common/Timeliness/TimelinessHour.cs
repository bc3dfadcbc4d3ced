/*
 * Counts whole elapsed hours, truncated toward zero: 2 h 59 min gives 2, and an end before the
 * start gives a negative count.
 */
using System;

namespace SCM.WMS7.Service.Common.Timeliness
{
    /// <summary>
    /// 时效计算方式，按自然小时计算
    /// </summary>
    public class TimelinessHour : ITimeliness
    {
        public int GetValue(DateTime startDate, DateTime endDate)
        {
            var hours = (endDate - startDate).TotalHours;
            return (int)hours;
        }
    }
}

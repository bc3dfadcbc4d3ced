/*
 * Counts whole elapsed days, truncated toward zero: 1.9 days gives 1, and an end before the start
 * gives a negative count.
 */
using System;

namespace SCM.WMS7.Service.Common.Timeliness
{
    /// <summary>
    /// 时效计算方式，按自然天计算
    /// </summary>
    public class TimelinessDay : ITimeliness
    {
        public int GetValue(DateTime startDate, DateTime endDate)
        {
            var days = (endDate - startDate).TotalDays;
            return (int)days;
        }
    }
}

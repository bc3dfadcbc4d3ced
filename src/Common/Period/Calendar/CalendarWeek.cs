/*
 * Gives week-based ranges: the current week, a rolling last 7 days, and the whole previous week.
 * The week index is always 1.
 */
using Panda.DynamicWebApi;
using Quantum.Framework;
using SCM.WMS7.Common.Enum;
using System;

namespace SCM.WMS7.Service.Common.Period.Calendar
{
    public class CalendarWeek : ICalendar
    {
        public DateRange GetDateRange()
        {
            DateTime current = DateTime.Now.Date;
            // DayOfWeek counts Sunday as 0, so this range runs Sunday through Saturday, both at
            // midnight.
            DateTime week = current.AddDays(-(int)current.DayOfWeek);

            return new DateRange
            {
                StartDate = week,
                EndDate = week.AddDays(6)
            };
        }

        public WeekInfo GetWeekInfo()
        {
            return new WeekInfo
            {
                WeekNumber = 1,
            };
        }

        public DateRange GetLastDateRange()
        {
            return new DateRange
            {
                StartDate = DateTime.Now.AddDays(-7),
                EndDate = DateTime.Now
            };
        }

        public DateRange GetPreviousDateRange()
        {
            DateTime today = DateTime.Today;
            // (DayOfWeek + 6) % 7 counts days since Monday. On a Wednesday that is 2, so going
            // back 9 days reaches the previous week's Monday, and the range ends at Sunday
            // 23:59:59.999.
            DateTime start = today.AddDays(-7 - ((int)today.DayOfWeek + 6) % 7);
            DateTime end = start.AddDays(7).AddMilliseconds(-1);

            return new DateRange
            {
                StartDate = start,
                EndDate = end
            };
        }
    }
}

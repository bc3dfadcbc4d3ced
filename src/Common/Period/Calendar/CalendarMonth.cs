/*
 * Gives month-based ranges: the current calendar month, a rolling last 30 days, and the whole
 * previous month, plus the week index within the month.
 */
using Panda.DynamicWebApi;
using Quantum.Framework;
using SCM.Common.Tools;
using SCM.WMS7.Common.Enum;
using System;

namespace SCM.WMS7.Service.Common.Period.Calendar
{
    public class CalendarMonth : ICalendar
    {
        public DateRange GetDateRange()
        {
            DateTime dateTime = DateTime.Now.Date;
            int days = DateTime.DaysInMonth(dateTime.Year, dateTime.Month);

            // EndDate is midnight at the start of the last day, not the end of that day.
            return new DateRange
            {
                StartDate = new DateTime(dateTime.Year, dateTime.Month, 1),
                EndDate = new DateTime(dateTime.Year, dateTime.Month, days)
            };
        }

        /// <summary>
        /// Days 1–7 give week 1 and days 8–14 give week 2; day 31 gives week 5.
        /// </summary>
        public WeekInfo GetWeekInfo()
        {
            return new WeekInfo
            {
                WeekNumber = (DateTime.Now.Day - 1) / 7 + 1
            };
        }

        /// <summary>
        /// A rolling window ending now, with the current time of day at both ends.
        /// </summary>
        public DateRange GetLastDateRange()
        {
            return new DateRange
            {
                StartDate = DateTime.Now.AddDays(-30),
                EndDate = DateTime.Now
            };
        }

        public DateRange GetPreviousDateRange()
        {
            DateTime current = DateTime.Today;

            // start is one millisecond before this month's first day, the previous month's last
            // instant, and end is that month's first day. The result uses end as StartDate and
            // start as EndDate. On the 15th, that runs from the previous month's 1st 00:00 to its
            // last day 23:59:59.999.
            DateTime start = current.AddDays(1 - current.Day).AddMilliseconds(-1);
            DateTime end = start.AddDays(1 - start.Day).Date;

            return new DateRange
            {
                StartDate = end,
                EndDate = start
            };
        }
    }
}

/*
 * Gives year-based ranges: the current year, a rolling last 365 days, and the whole previous year,
 * plus the week index within the year.
 */
using Panda.DynamicWebApi;
using Quantum.Framework;
using SCM.WMS7.Common.Enum;
using System;

namespace SCM.WMS7.Service.Common.Period.Calendar
{
    public class CalendarYear : ICalendar
    {
        public DateRange GetDateRange()
        {
            var now = DateTime.Today;
            DateTime start = new DateTime(now.Year, 1, 1);
            // Unlike the month and quarter ranges, this end is the year's last millisecond.
            DateTime end = new DateTime(now.Year, 12, DateTime.DaysInMonth(now.Year, 12), 23, 59, 59, 999);

            return new DateRange
            {
                StartDate = start,
                EndDate = end
            };
        }

        public WeekInfo GetWeekInfo()
        {
            // Day of the year counting from 1, in blocks of seven. Day 1–7 is week 1 and day 365
            // is week 53.
            int yearDay = (DateTime.Now.Date - GetDateRange().StartDate).Days + 1;

            return new WeekInfo
            {
                WeekNumber = (yearDay - 1) / 7 + 1
            };
        }

        public DateRange GetLastDateRange()
        {
            return new DateRange
            {
                StartDate = DateTime.Now.AddDays(-365),
                EndDate = DateTime.Now
            };
        }

        public DateRange GetPreviousDateRange()
        {
            DateTime currentdate = DateTime.Today;
            DateTime startDate = new DateTime(currentdate.Year - 1, 1, 1);
            // The previous year runs from its January 1st to one millisecond before this year's
            // January 1st.
            DateTime endYearDate = new DateTime(currentdate.Year, 1, 1).AddMilliseconds(-1);

            return new DateRange
            {
                StartDate = startDate,
                EndDate = endYearDate
            };
        }
    }
}

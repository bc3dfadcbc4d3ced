/*
 * Gives quarter-based ranges: the current quarter, a rolling last 90 days, and the whole previous
 * quarter, plus the week index within the quarter.
 */
using Panda.DynamicWebApi;
using Quantum.Framework;
using SCM.Common.Tools;
using SCM.WMS7.Common.Enum;
using System;

namespace SCM.WMS7.Service.Common.Period.Calendar
{
    public class CalendarQuarter : ICalendar
    {
        public DateRange GetDateRange()
        {
            int currentQuarter = DateTime.Now.Quarter();
            // Quarter 2 gives months 4 to 6. The end date is midnight starting the last day of the
            // final month.
            int startMonth = (currentQuarter - 1) * 3 + 1;
            int endMonth = currentQuarter * 3;
            int days = DateTime.DaysInMonth(DateTime.Now.Year, endMonth);

            return new DateRange
            {
                StartDate = new DateTime(DateTime.Now.Year, startMonth, 1),
                EndDate = new DateTime(DateTime.Now.Year, endMonth, days)
            };
        }

        public WeekInfo GetWeekInfo()
        {
            // Days since the quarter began, counting the first day as 1. Days 1–7 give week 1, and
            // day 92 gives week 14.
            int quarterDay = (DateTime.Now.Date - GetDateRange().StartDate).Days + 1;

            return new WeekInfo
            {
                WeekNumber = (quarterDay-1)/7 + 1
            };
        }

        public DateRange GetLastDateRange()
        {
            return new DateRange
            {
                StartDate = DateTime.Now.AddDays(-90),
                EndDate = DateTime.Now
            };
        }

        public DateRange GetPreviousDateRange()
        {
            DateTime currentdate = DateTime.Today;
            int quarter = (currentdate.Quarter() - 1) * 3 + 1;
            // Three months before the current quarter's first day is the previous quarter's first
            // day; from January this steps back to October of the prior year. The end is the last
            // millisecond before the current quarter starts.
            DateTime startDate = new DateTime(currentdate.Year, quarter, 1).AddMonths(-3);
            DateTime endYearDate = startDate.AddMonths(3).AddMilliseconds(-1);

            return new DateRange
            {
                StartDate = startDate,
                EndDate = endYearDate
            };
        }
    }
}

/*
 * Used for period codes with no calendar. All four methods return null, so callers must check
 * before reading dates or a week number.
 */
using Panda.DynamicWebApi;
using Quantum.Framework;
using SCM.WMS7.Common.Enum;

namespace SCM.WMS7.Service.Common.Period.Calendar
{
    public class NoneCalendar : ICalendar
    {
        public DateRange GetDateRange()
        {
            return null;
        }

        public WeekInfo GetWeekInfo()
        {
            return null;
        }

        public DateRange GetLastDateRange()
        {
            return null;
        }

        public DateRange GetPreviousDateRange()
        {
            return null;
        }
    }
}

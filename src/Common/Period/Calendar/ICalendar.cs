/*
 * Provides the current date range, week info, and the last and previous date ranges.
 */
namespace SCM.WMS7.Service.Common.Period.Calendar
{
    public interface ICalendar
    {
        DateRange GetDateRange();

        WeekInfo GetWeekInfo();

        DateRange GetLastDateRange();
        DateRange GetPreviousDateRange();
    }
}

/*
 * Exposes three DateRange getters and one WeekInfo getter; none of them takes arguments.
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

/*
 * Matches when today is the DayNumber-th day of the calendar's current range, counted from the
 * start when IsForward and from the end otherwise.
 */
using SCM.WMS7.Service.Common.Period.Calendar;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.Period.Strategy
{
    public class StrategyDay : StrategyBase
    {
        public override bool IsMatch()
        {
            var dateRange = calendar.GetDateRange();
            if (data.IsForward)
            {
                // DayNumber 1 gives StartDate itself, 3 gives StartDate plus two days.
                var runDate = dateRange.StartDate.AddDays(data.DayNumber.Value - 1);
                return runDate == DateTime.Now.Date;
            }
            else
            {
                // DayNumber 1 gives EndDate itself, 2 gives the day before it.
                var runDate = dateRange.EndDate.AddDays((data.DayNumber.Value - 1) * -1);
                return runDate == DateTime.Now.Date;
            }
        }
    }
}

using SCM.WMS7.Service.Common.Period.Calendar;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.Period.Strategy
{
    public class StrategyWeek : StrategyBase
    {
        /// <summary>
        /// Matches when the calendar's current week number equals WeekNumber and today's weekday
        /// appears in the comma-separated DaysOfWeek list.
        /// </summary>
        public override bool IsMatch()
        {
            var weekInfo = calendar.GetWeekInfo();
            if (weekInfo.WeekNumber == data.WeekNumber)
            {
                return data.DaysOfWeek.SplitContains(weekInfo.DayOfWeek.ToString(), ",");
            }

            return false;
        }
    }
}

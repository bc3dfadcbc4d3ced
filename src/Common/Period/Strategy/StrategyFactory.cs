using SCM.WMS7.Service.Common.Period.Calendar;
using SCM.WMS7.Service.Common.Period.GenerateData;
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Period.Strategy
{
    public partial class StrategyFactory
    {
        private IWmsWorkContext unity;

        public StrategyFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// The strategy receives its data and calendar here, so IsMatch must only be called on an
        /// instance made by Create.
        /// </summary>
        public StrategyBase Create(PeriodData data)
        {
            var strategy = GetStrategy(data);
            strategy.SetPeriodData(data);
            strategy.SetPeriodCalendar(GetPeriodCalendar(data.ExecPeriod));
            return strategy;
        }

        /// <summary>
        /// The strategy the data asks for: every N days for IntervalDays; a week number and weekdays (Week, or a month/quarter
        /// counted in weeks) match by weekday; a day number matches that day of the calendar range; anything else never matches.
        /// </summary>
        private StrategyBase GetStrategy(PeriodData data)
        {
            if (data.ExecPeriod == "IntervalDays")
            {
                return new StrategyIntervalDays();
            }
            if (data.WeekNumber.HasValue && !string.IsNullOrEmpty(data.DaysOfWeek))
            {
                return new StrategyWeek();
            }
            if (data.DayNumber.HasValue)
            {
                return new StrategyDay();
            }
            return new StrategyNone();
        }

        /// <summary>The calendar of the period code (CalendarFactory).</summary>
        private ICalendar GetPeriodCalendar(string execPeriod)
        {
            return new CalendarFactory(unity).Create(execPeriod);
        }
    }
}

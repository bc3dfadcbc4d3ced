/*
 * Base of the date-match strategies: StrategyFactory fills the schedule data and calendar through
 * the two setters before IsMatch, which subclasses implement against those fields, is called.
 */
using SCM.WMS7.Service.Common.Period.Calendar;
using SCM.WMS7.Service.Common.Period.GenerateData;
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Period.Strategy
{
    public abstract class StrategyBase
    {
        protected ICalendar calendar;
        protected PeriodData data;

        public abstract bool IsMatch();

        public void SetPeriodData(PeriodData data)
        {
            this.data = data;
        }

        public void SetPeriodCalendar(ICalendar calendar)
        {
            this.calendar = calendar;
        }
    }
}

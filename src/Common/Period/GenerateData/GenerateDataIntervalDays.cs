/*
 * Schedule data for an every-N-days period. It is always forward, takes its day count from DAYS,
 * and has no week number or weekdays.
 */
using Panda.DynamicWebApi;
using Quantum.Framework;
using SCM.WMS7.Common.Enum;

namespace SCM.WMS7.Service.Common.Period.GenerateData
{
    public class GenerateDataIntervalDays : GenerateDataBase
    {
        public GenerateDataIntervalDays(IWmsWorkContext unity) : base(unity)
        {

        }

        protected override bool IsForward()
        {
            return true;
        }

        protected override int? GetDayNumber()
        {
            return Period.DAYS;
        }

        protected override int? GetWeekNumber()
        {
            return null;
        }

        protected override string GetDaysOfWeek()
        {
            return null;
        }
    }
}

/*
 * Schedule data for a weekly period. It is always forward with week number 1 and no day number,
 * and it takes its weekdays from DAYS_OF_WEEK.
 */
using Panda.DynamicWebApi;
using Quantum.Framework;
using SCM.WMS7.Common.Enum;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Period.GenerateData
{
    public class GenerateDataWeek : GenerateDataBase
    {
        public GenerateDataWeek(IWmsWorkContext unity) : base(unity)
        {

        }

        protected override bool IsForward()
        {
            return true;
        }

        protected override int? GetDayNumber()
        {
            return null;
        }

        protected override int? GetWeekNumber()
        {
            return 1;
        }

        protected override string GetDaysOfWeek()
        {
            return Period.DAYS_OF_WEEK;
        }
    }
}

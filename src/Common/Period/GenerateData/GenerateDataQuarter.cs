/*
 * Schedule data for a quarterly period. The mode decides the direction, and the time unit decides
 * whether QUARTER_EXEC_TIMENUMBER becomes a day number or a week number. QUARTER_EXEC_DAYOFWEEK is
 * passed through unchanged.
 */
using Panda.DynamicWebApi;
using Quantum.Framework;
using SCM.WMS7.Common.Enum;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Period.GenerateData
{
    public class GenerateDataQuarter : GenerateDataBase
    {
        public GenerateDataQuarter(IWmsWorkContext unity) : base(unity)
        {

        }

        protected override bool IsForward()
        {
            // Any mode other than Before, including an empty one, counts as forward.
            return Period.QUARTER_EXEC_MODE != PeriodExcuteMode.Before.OrdinalCode();
        }

        protected override int? GetDayNumber()
        {
            // Forward with unit Day gives the time number, and backward gives the countdown days.
            // Forward with any other unit gives null.
            if (IsForward())
            {
                if (Period.QUARTER_EXEC_TIMEUNIT == PeriodTimeUnit.Day.OrdinalCode())
                {
                    return Period.QUARTER_EXEC_TIMENUMBER;
                }
            }
            else
            {
                return Period.QUARTER_COUNTDOWN_DAYS;
            }

            return null;
        }

        protected override int? GetWeekNumber()
        {
            // A week number only when forward with unit Week; otherwise null.
            if (IsForward() && Period.QUARTER_EXEC_TIMEUNIT == PeriodTimeUnit.Week.OrdinalCode())
            {
                return Period.QUARTER_EXEC_TIMENUMBER;
            }

            return null;
        }

        protected override string GetDaysOfWeek()
        {
            return Period.QUARTER_EXEC_DAYOFWEEK;
        }
    }
}

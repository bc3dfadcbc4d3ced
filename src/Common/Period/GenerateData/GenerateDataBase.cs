/*
 * Builds the PeriodData schedule from the period_setting held by ICachePeriodRelatedData.
 * Subclasses decide direction, day number, week number and weekdays for their execution period.
 * This base fills in the period code, last run date and run time.
 */
using Panda.DynamicWebApi;
using Quantum.Framework;
using SCM.WMS7.Common.Enum;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;

namespace SCM.WMS7.Service.Common.Period.GenerateData
{
    public abstract partial class GenerateDataBase : IGenerateData
    {
        private ICachePeriodRelatedData relatedData;

        protected GenerateDataBase(IWmsWorkContext unity)
        {
            this.relatedData = unity.Resolve<ICachePeriodRelatedData>();
        }

        protected abstract bool IsForward();
        protected abstract int? GetDayNumber();
        protected abstract int? GetWeekNumber();
        protected abstract string GetDaysOfWeek();
        /// <summary>
        /// Each read calls relatedData.Get() again, and one GetPeriodData call reads it several
        /// times.
        /// </summary>
        protected period_setting Period => relatedData.Get();

        public PeriodData GetPeriodData()
        {
            return new PeriodData
            {
                ExecPeriod = Period.EXEC_PERIOD,
                LastExecDate = Period.LAST_EXE_DATE,
                ExecTime = GetExecTime(),
                IsForward = IsForward(),
                DayNumber = GetDayNumber(),
                WeekNumber = GetWeekNumber(),
                DaysOfWeek = GetDaysOfWeek()
            };
        }

        private DateTime GetExecTime()
        {
            // EXEC_TIME must be 24-hour "HH:mm:ss", such as "08:30:00", or ParseExact throws
            // FormatException. With no date in the format, the result carries today's date.
            return DateTime.ParseExact(Period.EXEC_TIME, "HH:mm:ss", null);
        }
    }
}

/*
 * Decides whether a registered period setting is due to run now. Init registers the period id with
 * the cache, and the Period property reads the setting back on every access, so Init must come
 * first. IsExecute checks that the setting exists and hasn't run today. It then checks that the
 * time of day has been reached and that the strategy built for the schedule data picks today.
 * UpdateExecDate stamps the run date that the next repeat-run check reads.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Period.GenerateData;
using SCM.WMS7.Service.Common.Period.Strategy;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using System;
using C = Quantum.FrameWorkCore.WebUI.C;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Common.Period
{
    public partial class PeriodManager : IPeriodManager
    {
        private IWmsWorkContext unity;
        private ICachePeriodRelatedData relatedData;

        /// <summary>
        /// Read from the cache on each access and never held locally; CheckPeriodExist treats a
        /// null result as a missing setting.
        /// </summary>
        private period_setting Period { get { return relatedData.Get(); } }

        public PeriodManager(IWmsWorkContext unity, ICachePeriodRelatedData relatedData)
        {
            this.unity = unity;
            this.relatedData = relatedData;
        }

        /// <summary>The schedule data of the registered period (the builder of its EXEC_PERIOD).</summary>
        private PeriodData GetPeriodData()
        {
            var generate = new GenerateDataFactory(unity).Create(this.Period.EXEC_PERIOD);
            // An EXEC_PERIOD code with no builder becomes a business error, which IsExecute logs
            // and turns into false.
            if (generate == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("EXEC_PERIOD"), this.Period.EXEC_PERIOD));
            }
            return generate.GetPeriodData();
        }

        /// <summary>Today is a run date of the period (its strategy, StrategyFactory).</summary>
        private bool IsMatchDate(PeriodData data)
        {
            return new StrategyFactory(unity).Create(data).IsMatch();
        }

        /// <summary>The last whole range of the period's calendar (e.g. last month for a monthly period).</summary>
        public Calendar.DateRange GetLastDateRange()
        {
            // Throws when no setting is registered; unlike IsExecute, nothing here catches it.
            CheckPeriodExist();
            return new Calendar.CalendarFactory(unity).Create(this.Period.EXEC_PERIOD).GetLastDateRange();
        }

        public void Init(string periodId)
        {
            this.relatedData.Register(periodId);
        }

        public bool IsExecute()
        {
            try
            {
                CheckPeriodExist();
                CheckIsExecuted();
                PeriodData data = GetPeriodData();
                // The && short-circuits, so the strategy and its calendar are only built once the
                // time of day has been reached.
                var isMatch = IsMatchTime(data) && IsMatchDate(data);

                return isMatch;
            }
            catch (Exception ex)
            {
                // Every failure, the repeat-run error included, ends as false, so callers get the
                // same answer for "not due" and "error".
                LogEx.LogError("周期执行错误", ex);
                return false;
            }
        }

        private bool IsMatchTime(PeriodData data)
        {
            // Only the time of day is compared: with ExecTime at 02:00 this is false at 01:59 and
            // true from 02:00 until midnight.
            return DateTime.Now.TimeOfDay >= data.ExecTime.TimeOfDay;
        }

        private void CheckPeriodExist()
        {
            if (this.Period == null)
            {
                throw new BusinessException(C.R("周期设置不存在"));
            }
        }

        private void CheckIsExecuted()
        {
            if (this.Period.LAST_EXE_DATE != null && DateTime.Now.Date <= this.Period.LAST_EXE_DATE)
            {
                throw new BusinessException(C.R("重复执行周期"));
            }
        }

        public void UpdateExecDate(DateTime? date = null)
        {
            // The time part is dropped; with no argument, today's date is stored.
            this.Period.LAST_EXE_DATE = date?.Date ?? DateTime.Now.Date;
        }
    }
}

/*
 * Init takes a period setting id, and IsExecute returns a bool. UpdateExecDate takes an optional
 * date that defaults to null.
 */
using System;
using SCM.WMS7.Service.Common.Period.Calendar;

namespace SCM.WMS7.Service.Common.Period
{
    public interface IPeriodManager
    {
        void Init(string periodSettingId);
        bool IsExecute();
        void UpdateExecDate(DateTime? date = null);
        DateRange GetLastDateRange();
    }
}

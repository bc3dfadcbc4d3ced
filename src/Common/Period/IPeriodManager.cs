/*
 * Init takes a period setting id; IsExecute returns a bool, UpdateExecDate records an optional
 * date, and GetLastDateRange returns a range.
 */
namespace SCM.WMS7.Service.Common.Period
{
    public interface IPeriodManager
    {
        void Init(string periodSettingId);

        bool IsExecute();

        void UpdateExecDate(System.DateTime? date = null);

        SCM.WMS7.Service.Common.Period.Calendar.DateRange GetLastDateRange();
    }
}

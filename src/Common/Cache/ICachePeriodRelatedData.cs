/*
 * Register takes a period setting id; Get returns that setting.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICachePeriodRelatedData
    {
        void Register(string periodId);

        period_setting Get();
    }
}

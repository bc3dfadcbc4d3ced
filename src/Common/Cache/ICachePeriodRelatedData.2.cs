/*
 * Declares a period_setting cache that is registered by id and read by Get.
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

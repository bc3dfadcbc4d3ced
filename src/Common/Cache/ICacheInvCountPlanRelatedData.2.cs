/*
 * Declares a cache that is registered with a plan id and read through Get.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheInvCountPlanRelatedData
    {
        void Register(string planId);

        inv_count_plan Get();
    }
}

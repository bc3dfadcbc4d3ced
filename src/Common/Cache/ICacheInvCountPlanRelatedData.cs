/*
 * Register takes an inventory count plan id; Get returns that plan.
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

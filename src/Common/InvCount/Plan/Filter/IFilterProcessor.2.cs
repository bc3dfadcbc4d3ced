/*
 * Data filter over inventory count details that also takes inventory count plan options through
 * SetOptions.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.InvCount.Plan.Filter
{
    public interface IFilterProcessor : SCM.WMS7.Service.Common.Processor.IDataFilter<SCM.WMS7.Model.Models.inv_count_detail>
    {
        void SetOptions(InvCountPlanOptions options);
    }
}

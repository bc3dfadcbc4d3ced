/*
 * Inherits IDataFilter over inv_count_detail, so Exceute maps a detail list to a list; it also
 * adds SetOptions.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.Common.InvCount.Plan.Filter
{
    public interface IFilterProcessor : IDataFilter<inv_count_detail>
    {
        void SetOptions(DTO.Api.InvCountPlanOptions options);
    }
}

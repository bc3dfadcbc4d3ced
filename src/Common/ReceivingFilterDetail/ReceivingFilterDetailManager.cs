/*
 * Runs a list of receiving filters over receipt details in list order and returns the result of
 * the first filter that reports itself valid. If no filter is valid, or there are no filters or no
 * details, the input list comes back unchanged.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ReceivingFilterDetail
{
    public class ReceivingFilterDetailManager
    {
        List<IReceivingFilterDetail> filters;
        public ReceivingFilterDetailManager(List<IReceivingFilterDetail> filters)
        {
            this.filters = filters;
        }

        public List<receipt_detail> Filter(Quantum.Framework.IWmsWorkContext unity, List<receipt_detail> details, DTO.Other.ReceivingFilterInfo filterInfo)
        {
            // A null or empty details list is returned as it is, so callers can get null back.
            if (this.filters is null || this.filters.Count == 0 || details is null || details.Count == 0)
            {
                return details;
            }
            foreach (IReceivingFilterDetail filter in this.filters)
            {
                // Filter runs before IsValid is read, so each filter can decide its validity
                // during the call; results from invalid filters are discarded.
                var res = filter.Filter(unity, details, filterInfo);
                if (filter.IsValid)
                {
                    return res;
                }
            }
            return details;
        }
    }
}

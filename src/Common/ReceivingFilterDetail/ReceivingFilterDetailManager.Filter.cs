/*
 * Runs receipt-detail filters in list order and returns the output of the first filter whose
 * IsValid is true. If no filter qualifies, or there are no filters or details, the input list is
 * returned unchanged.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ReceivingFilterDetail
{
    public class ReceivingFilterDetailManager
    {
        List<IReceivingFilterDetail> filters = null;

        public ReceivingFilterDetailManager(List<IReceivingFilterDetail> filters)
        {
            this.filters = filters;
        }

        public List<receipt_detail> Filter(IWmsWorkContext unity, List<receipt_detail> details, ReceivingFilterInfo filterInfo)
        {
            // Null or empty input is passed straight back, so a null details list comes back as
            // null.
            if (filters == null || filters.Count == 0 || details == null || details.Count == 0)
            {
                return details;
            }

            foreach (var filter in filters)
            {
                var temp = filter.Filter(unity, details, filterInfo);

                // IsValid is read only after Filter has run. An invalid filter still executes, but
                // its output is dropped, and the next filter gets the original details rather than
                // that output.
                if (filter.IsValid)
                {
                    return temp;
                }
            }

            return details;
        }
    }
}

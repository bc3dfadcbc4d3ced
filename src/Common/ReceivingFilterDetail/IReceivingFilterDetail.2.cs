/*
 * Filter takes the work context, receipt details and ReceivingFilterInfo and returns a receipt
 * detail list; IsValid is get-only.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ReceivingFilterDetail
{
    public interface IReceivingFilterDetail
    {
        bool IsValid { get; }

        List<receipt_detail> Filter(IWmsWorkContext unity, List<receipt_detail> details, ReceivingFilterInfo filterInfo);
    }
}

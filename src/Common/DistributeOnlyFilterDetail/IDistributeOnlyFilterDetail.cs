/*
 * Filter maps receipt detail DTOs to a list, given a repository and lot attributes. IsOnlyMatchOne
 * and IsValid are read-only, while IsIncludeReceived can also be set.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Common.DistributeOnlyFilterDetail
{
    public interface IDistributeOnlyFilterDetail
    {
        bool IsOnlyMatchOne { get; }
        bool IsIncludeReceived { get; set; }
        bool IsValid { get; }
        List<ReceiptDetailQueryDTO> Filter(CrudRepositoryBase crud, List<ReceiptDetailQueryDTO> details, LotAttributeDTO lotInfo);
    }
}

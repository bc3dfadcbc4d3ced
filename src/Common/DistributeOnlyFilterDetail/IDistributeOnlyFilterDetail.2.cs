/*
 * Filters ReceiptDetailQueryDTO rows against lot attributes through a CrudRepositoryBase. Flags
 * for match-one, include-received and validity sit beside the filter, and only the
 * include-received flag can be set.
 */
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;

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

/*
 * Defines distribution for a single receipt line. It is set up from a receipt id and line id, or
 * from a loaded receipt_detail, each with lot attributes. It then confirms distribute details and
 * exposes the resulting pick details, a shipping container id and a completion flag.
 */
using System.Collections.Generic;
using Quantum.Framework.EFEx.PolicyCheck;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.Common.Processor.Distribute
{
    public interface IDistributeProcess : IHasSysSetting
    {
        
        void InitReceivingInfo(string receiptId, decimal lineId, LotAttributeInfo lotInfo);
        void InitReceivingInfo(receipt_detail detail, LotAttributeInfo lotInfo);

        string ShippingContainerId { get; set; }
        /// <summary>
        /// This property is read-only, so callers can check completion but cannot set it.
        /// </summary>
        bool IsDistributeComplete { get; }

        List<shipping_pick_detail> PickDetails { get; }
        void Confirm(List<DistributeDetailQueryDTO> details);


        /// <summary>
        /// 简单收货总量等缺条件判断
        /// </summary>
        bool ConfirmDirectOnly(List<DistributeOnlyDetailDTO> receiveds, bool partReceived,
            DistributeReceivingOptions options, bool isAutoDistributeConfig, List<receipt_detail> details);
    }
}

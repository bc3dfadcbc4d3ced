/*
 * Allocation request for one SKU and owner: its ordered and still-allocatable quantities, lot
 * condition, order lines and accumulated result rows.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateNew.CompleteProcessor;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.ProcessHook;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO {
    public class AllocateInfo {
        /// <summary>
        /// 订单批次注册的货主
        /// </summary>
        public string SkuOwnerId { get; set; }

        public string OwnerId { get; set; }

        public string SkuId { get; set; }

        public string PackId { get; set; }

        public decimal OrderQty { get; set; }

        /// <summary>
        /// Lowered by each allocation node by what it allocated, and held at zero or above.
        /// </summary>
        public decimal CanAllocateQty { get; set; }

        public decimal ExceedAllocateQty { get; set; }

        public LotAttributeDTO LotCondition { get; set; }

        public List<AllocateOrderInfo> OrderInfos { get; set; }

        /// <summary>
        /// Nodes append to this list and do not remove from it.
        /// </summary>
        public List<AllocateResultData> ResultDatas { get; set; }

        public int? LotKindsQty { get; set; }

        public DefaultOutboundProcessorHook Hook { get; set; }

        public TriggerReplenishmentProcessor TriggerReplenishment { get; set; }
    }
}

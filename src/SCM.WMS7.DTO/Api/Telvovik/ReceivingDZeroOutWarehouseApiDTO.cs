/*
 * Bundles one receiving call for a receipt and a related order: owner, SKU, quantity, lot, target
 * location, LPN and case, pallet SKU, line IDs, user IDs, receiving info and an order edit DTO.
 * qty defaults to 0, and isCaseIdPk and isPalletReceiving default to false. lineIds and userIds
 * stay null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Telvovik
{
    public class ReceivingDZeroOutWarehouseApiDTO
    {
        public bool isCaseIdPk { get; set; }
        public bool isPalletReceiving { get; set; }
        public List<decimal> lineIds { get; set; }
        public global::SCM.WMS7.DTO.Edit.ShippingOrderEditDTO orderEditDto { get; set; }
        public string orderId { get; set; }
        public string ownerId { get; set; }
        public string palletSkuId { get; set; }
        public decimal qty { get; set; }
        public string receiptId { get; set; }
        public ReceivingSkuDTO receivingInfo { get; set; }
        public string skuId { get; set; }
        public global::SCM.WMS7.DTO.Query.LotAttributeEditDTO skuLot { get; set; }
        public string toCaseId { get; set; }
        public string toLoc { get; set; }
        public string toLpnId { get; set; }
        public List<string> userIds { get; set; }
    }
}

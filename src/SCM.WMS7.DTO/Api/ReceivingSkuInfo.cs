/*
 * Describes a received SKU on a receipt, with its owner, a nullable received quantity and its lot
 * attributes held in LOT.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceivingSkuInfo
    {
        public SCM.WMS7.DTO.Query.LotAttributeDTO LOT { get; set; }
        public string OWNER_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        public string SKU_ID { get; set; }
    }
}

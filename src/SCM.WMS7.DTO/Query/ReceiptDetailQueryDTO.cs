using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ReceiptDetailQueryDTO
    {
        public string CASE_ID { get; set; }
        public int DISTRIBUTE_STATUS_SC { get; set; }
        public string EA_UOM_ID { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        /// <summary>The quantity of the line already distributed (DistributeService.SearchDistributedQty); not a column.</summary>
        public decimal? DISTRIBUTED_QTY { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public ReceiptDetailLotQueryDTO LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_NAME { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public string RECEIPT_STATUS_SC { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        public decimal? REJECTED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UOM_ID { get; set; }
    }
}

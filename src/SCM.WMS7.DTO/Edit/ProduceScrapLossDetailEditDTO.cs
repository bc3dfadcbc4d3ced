using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// A loss line of produce_scrap_loss_detail as the user edits it: filled from the line by GetProduceScrapLossDetailEditDTO (GetEditModel&lt;produce_scrap_loss_detail, ProduceScrapLossDetailEditDTO&gt;) and mapped back onto it by SaveLossDetail, so it carries the table's columns.
    /// </summary>
    public class ProduceScrapLossDetailEditDTO
    {
        public string CASE_ID { get; set; }
        public string EA_UOM_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public decimal? LOSS_QTY { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PRODUCE_SCRAP_ID { get; set; }
        public decimal? REMAIN_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UOM_ID { get; set; }
    }
}

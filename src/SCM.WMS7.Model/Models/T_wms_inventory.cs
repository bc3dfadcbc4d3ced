using System;

namespace SCM.WMS7.Model.Models
{
    /// <summary>
    /// A row of the cross-warehouse inventory and shipped-order queries (read with SqlQuery, columns by name):
    /// the SKU, warehouse, LPN and pack of the stock with its available, held and net weight, and the order
    /// status, creation date and planned and shipped quantities of shipped lines.
    /// </summary>
    public class T_wms_inventory
    {
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string WH_ID { get; set; }
        public string LPN_ID { get; set; }
        public string PACK_ID { get; set; }
        public string LOT_ATTR04 { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal HOLD_QTY { get; set; }
        public decimal? NET_WGT { get; set; }
        public int ORDER_STATUS_SC { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public decimal? ORIGINAL_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
    }
}

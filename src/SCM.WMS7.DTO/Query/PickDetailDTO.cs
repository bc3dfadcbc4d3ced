/*
 * One picking line: order ids and status, SKU, location, the pick time, the stock and actual pick
 * quantities, and a sort key.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PickDetailDTO
    {
        public decimal? ACTUAL_PICK_QTY { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string LOC { get; set; }
        public string ORDER_STATUS_SC { get; set; }
        public DateTime? PICKED_DATE { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        /// <summary>
        /// SORTING is a non-nullable int, so a line whose sort key was never set sorts as 0.
        /// </summary>
        public int SORTING { get; set; }
        public decimal? STOCK_PICK_QTY { get; set; }
    }
}

/*
 * Holds one shipping-order line's owner, customer, SKU, pack data and order quantity, along with
 * its DISTRIBUTE_QTY and DISTRIBUTED_QTY values.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VirtualAdditionQueryDTO
    {
        /// <summary>
        /// DISTRIBUTED_QTY (nullable) and DISTRIBUTE_QTY (non-nullable, default 0) are separate
        /// properties despite their near-identical names.
        /// </summary>
        public decimal? DISTRIBUTED_QTY { get; set; }
        public decimal DISTRIBUTE_QTY { get; set; }
        public string EA_UOM_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string PACK_ID { get; set; }
        public decimal PACK_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string UOM_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
    }
}

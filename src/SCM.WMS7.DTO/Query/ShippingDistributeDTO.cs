/*
 * Holds one distribution line for a customer and SKU, with order, picked and distributed
 * quantities, case and bulk counts and their surplus, customer counts, and the grid port and LPN.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingDistributeDTO
    {
        /// <summary>
        /// All counts, DISTRIBUTED_QTY, DISTRIBUTE_QTY and PACK_QTY are non-nullable and read 0
        /// unset; the surplus counts are stored, not derived from the others here.
        /// </summary>
        public decimal BULK_COUNT { get; set; }
        public decimal CASE_COUNT { get; set; }
        public int CUSTOMER_COUNT { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public decimal DISTRIBUTED_QTY { get; set; }
        public decimal DISTRIBUTE_QTY { get; set; }
        public string GRID_PORT_ID { get; set; }
        public string LPN_ID { get; set; }
        /// <summary>
        /// ORDER_QTY and PICKED_QTY are the only nullable quantities.
        /// </summary>
        public decimal? ORDER_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal PACK_QTY { get; set; }
        public string PICKED_COMPLETE { get; set; }
        public int PICKED_CUSTOMER_COUNT { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal SEQ_NO { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal SURPLUS_BULK_COUNT { get; set; }
        public decimal SURPLUS_CASE_COUNT { get; set; }
        public string UOM_ID { get; set; }
    }
}

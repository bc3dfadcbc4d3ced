/*
 * Describes one LPN's shipping pick: its SKU, owner, pack and customer, the received, packed and
 * distributed quantities, dates and weighing data, plus nested pack detail rows and the shipping
 * orders it covers. The nullable quantities and dates let a missing value differ from zero, while
 * WEIGHT and WEIGHT_SEQUENCE default to 0 and IS_WEIGHTED to false.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingPickByLPNDTO
    {
        public string CUSTOMER_ID { get; set; }
        public List<PackDetailQueryDTO> DETAIL_LIST { get; set; }
        public decimal? DISTRIBUTED_QTY { get; set; }
        public decimal? DISTRIBUTE_SEQUENCE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public bool IS_WEIGHTED { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        /// <summary>
        /// Stays null until assigned, so a caller must create the list before adding order IDs.
        /// </summary>
        public List<string> SHIPPING_ORDER_ID_LIST { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UOM_ID { get; set; }
        public decimal WEIGHT { get; set; }
        public decimal WEIGHT_SEQUENCE { get; set; }
    }
}

/*
 * Pairs a customer with a SKU, its owners and pack, a DISTRIBUTE_QTY and produce and expire dates,
 * as plain settable properties.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ReceiptDistributeDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string DETAIL_ID { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value reads 0; PACK_QTY below is nullable and can be null
        /// instead.
        /// </summary>
        public decimal DISTRIBUTE_QTY { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        /// <summary>
        /// Held apart from OWNER_ID; nothing in this class requires the two to match.
        /// </summary>
        public string SKU_OWNER_ID { get; set; }
    }
}

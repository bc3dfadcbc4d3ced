/*
 * Holds a receipt, customer, SKU, pack, turnover case, produce and expire dates, and bulk, case
 * and pack counts, as settable properties.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ReceivingDistributePickDTO
    {
        /// <summary>
        /// BULK_COUNT, CASE_COUNT and PACK_QTY are non-nullable decimals, so an unset value reads 0
        /// rather than null.
        /// </summary>
        public decimal BULK_COUNT { get; set; }
        public decimal CASE_COUNT { get; set; }
        public string CUSTOMER_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string PACK_ID { get; set; }
        public decimal PACK_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_ID { get; set; }
        public string TURNOVER_CASE_ID { get; set; }
    }
}

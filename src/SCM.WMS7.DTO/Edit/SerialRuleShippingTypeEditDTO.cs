/*
 * One shipping-type line of a serial rule: the order type it covers, the receiving-record, scan
 * and shipping check flags, a collection proportion and a constraint id.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SerialRuleShippingTypeEditDTO
    {
        public string IS_RECEIVING_RECORD_CHECK { get; set; }
        public string IS_SCAN_CHECK { get; set; }
        public string IS_SHIPPING_CHECK { get; set; }
        /// <summary>
        /// A plain decimal, so LINE_ID reads 0 when it is not set.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string RULE_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string COLLECTION_PROPORTION { get; set; }
        public string CONSTRAINT_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}

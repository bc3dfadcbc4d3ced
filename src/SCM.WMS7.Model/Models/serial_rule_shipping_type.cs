/*
 * Maps rows of serial_rule_shipping_type through Entity Framework Core, keyed by RULE_ID plus
 * LINE_ID. Neither value is generated, so both come from the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table serial_rule_shipping_type: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RULE_ID), nameof(LINE_ID))]
    [Table("serial_rule_shipping_type")]
    public partial class serial_rule_shipping_type
    {
        /// <summary>
        /// Shares the text column COLLECTION_PROPORTION with serial_rule_receipt_type. Here it sits
        /// beside ORDER_TYPE_SC and SKU_PROPERTY rather than a receipt type.
        /// </summary>
        public string COLLECTION_PROPORTION { get; set; }
        public string CONSTRAINT_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string IS_RECEIVING_RECORD_CHECK { get; set; }
        public string IS_SCAN_CHECK { get; set; }
        public string IS_SHIPPING_CHECK { get; set; }
        public decimal LINE_ID { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string RULE_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string WH_ID { get; set; }
    }
}

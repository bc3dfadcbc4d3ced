/*
 * Maps order_cancel_record, one row per GUID, which stores an external order id, an order type, a
 * record type and two user-defined columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table order_cancel_record: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("order_cancel_record")]
    public partial class order_cancel_record
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        /// <summary>
        /// GUID is the key and EXTERNAL_ORDER_ID is not part of it, so one external order may have
        /// many records.
        /// </summary>
        public string GUID { get; set; }
        public string OCR_UDF10 { get; set; }
        public string OCR_UDF9 { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string RECORD_TYPE { get; set; }
    }
}

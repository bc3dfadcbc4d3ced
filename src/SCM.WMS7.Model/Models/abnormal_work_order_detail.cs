/*
 * Maps one line of an abnormal work order, keyed by the order id and LINE_ID together, and names
 * the abnormal object, its SKU and quantity, six UDF strings and a file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table abnormal_work_order_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ABNORMAL_WORK_ORDER_ID), nameof(LINE_ID))]
    [Table("abnormal_work_order_detail")]
    public partial class abnormal_work_order_detail
    {
        public string ABNORMAL_OBJECT { get; set; }
        public string ABNORMAL_OBJECT_ID { get; set; }
        public string ABNORMAL_OBJECT_NAME { get; set; }
        public decimal? ABNORMAL_QTY { get; set; }
        public string ABNORMAL_WORK_ORDER_ID { get; set; }
        public string AOD_UDF1 { get; set; }
        public string AOD_UDF2 { get; set; }
        public string AOD_UDF3 { get; set; }
        public string AOD_UDF4 { get; set; }
        public string AOD_UDF5 { get; set; }
        public string AOD_UDF6 { get; set; }
        public string FILE { get; set; }
        /// <summary>
        /// LINE_ID is a required decimal that reads 0 when unset, so two new lines left at 0 under
        /// one order collide on the composite key.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string SKU_ID { get; set; }
        /// <summary>
        /// GUID is not part of the key, so this mapping does not make it unique.
        /// </summary>
        public string GUID { get; set; }
    }
}

/*
 * Maps one row of the device_interactive_task_dbak table for Entity Framework Core. By default
 * each public property binds to the column of the same name, and GUID is the single key. It has
 * exactly the same properties, names and types as device_interactive_task_detail, so a row of one
 * can be copied into the other field by field without any conversion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table device_interactive_task_dbak: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("device_interactive_task_dbak")]
    public partial class device_interactive_task_dbak
    {
        public string BUOM { get; set; }
        public string CASE_ID { get; set; }
        /// <summary>
        /// Nullable, so a row can be saved and read back with no creation time, and the same holds
        /// for UPDATED_DATE.
        /// </summary>
        public DateTime? CREATED_DATE { get; set; }
        public string DETAIL_ID { get; set; }
        public decimal? DETAIL_LINE_ID { get; set; }
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public string DEVICE_TASK_TYPE { get; set; }
        public string DITD_UDF1 { get; set; }
        public string DITD_UDF2 { get; set; }
        public string DITD_UDF6 { get; set; }
        public string DITD_UDF7 { get; set; }
        public string DITD_UDF8 { get; set; }
        public string DITD_UDF9 { get; set; }
        public string EQUIPMENT_CODE { get; set; }
        /// <summary>
        /// Non-nullable decimal, so a new instance holds 0 and a NULL in this column cannot be read
        /// into it. QTY below is nullable and may stay empty.
        /// </summary>
        public decimal EXECUTE_QTY { get; set; }
        /// <summary>
        /// A plain int that is 0 on a new instance; no value is given a meaning in this class.
        /// </summary>
        public int EXECUTE_STATUS { get; set; }
        public string GROUP_ID { get; set; }
        /// <summary>
        /// The only key column. EF Core needs a non-null value here before it can track or insert
        /// the row, and two tracked instances with the same GUID in one context conflict.
        /// </summary>
        public string GUID { get; set; }
        public string ID { get; set; }
        public string IS_CREATE_DEVICE_TASK { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN { get; set; }
        public string LPN_ID { get; set; }
        public string ORDER_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal PACK_QTY { get; set; }
        public decimal? QTY { get; set; }
        public string SKU { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SRC_LINE_NO { get; set; }
        public string TASK_GENERATION_RULE { get; set; }
        public decimal TASK_QTY { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}

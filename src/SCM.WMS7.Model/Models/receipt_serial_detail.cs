/*
 * Entity Framework Core maps this class onto receipt_serial_detail, one property per column, keyed
 * by SERIAL_GUID so each row is found and updated by that value alone. RECEIPT_ID and the nullable
 * RECEIPT_LINE_ID are plain columns outside the key. The class is partial, so further members may
 * be declared in another part of it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_serial_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SERIAL_GUID))]
    [Table("receipt_serial_detail")]
    public partial class receipt_serial_detail
    {
        public string CARTON_NUMBER { get; set; }
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string LOC { get; set; }
        /// <summary>
        /// Only some lot attribute numbers have a property here (02, 03, 05, 06, 07, 09, 13, 14,
        /// 18); the rest cannot be read or set through this class.
        /// </summary>
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LOT_ATTR06 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LOT_ATTR18 { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        /// <summary>
        /// Nullable here, while receipt_serial_detail_history declares RECEIPT_LINE_ID as a
        /// non-nullable decimal, so copying a null from this row into that class needs a fallback
        /// value.
        /// </summary>
        public decimal? RECEIPT_LINE_ID { get; set; }
        public string RECEIPT_SERIAL_UDF1 { get; set; }
        public string RECEIPT_SERIAL_UDF10 { get; set; }
        public string RECEIPT_SERIAL_UDF2 { get; set; }
        public string RECEIPT_SERIAL_UDF3 { get; set; }
        public string RECEIPT_SERIAL_UDF4 { get; set; }
        public string RECEIPT_SERIAL_UDF5 { get; set; }
        public string RECEIPT_SERIAL_UDF6 { get; set; }
        public string RECEIPT_SERIAL_UDF7 { get; set; }
        public string RECEIPT_SERIAL_UDF8 { get; set; }
        public string RECEIPT_SERIAL_UDF9 { get; set; }
        public string SERIAL_GUID { get; set; }
        public string SERIAL_NO { get; set; }
        /// <summary>
        /// Non-nullable int, 0 on a new row unless set.
        /// </summary>
        public int SERIAL_STATUS { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}

/*
 * Maps rows of the sku_tc_qr table for Entity Framework Core. A row is identified by SKU_ID and
 * LINE_ID together, not by any single column. The class is partial, so further members may be
 * declared in another part.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_tc_qr: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SKU_ID), nameof(LINE_ID))]
    [Table("sku_tc_qr")]
    public partial class sku_tc_qr
    {
        public DateTime? BADSING_DATA { get; set; }
        public string BADSING_LOCATION { get; set; }
        public string BADSING_NUMBER { get; set; }
        public string BADSING_TYPE { get; set; }
        public string FLAG { get; set; }
        public string LINE { get; set; }
        /// <summary>
        /// Second half of the key. It is a non-nullable decimal, so a new instance left unset holds
        /// 0 here. Two such rows for one SKU_ID collide, e.g. ("X", 0) added twice.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string OPERATORAUTHOR { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? PRODUCTIONCOLLECT_DATE { get; set; }
        /// <summary>
        /// This is a nullable decimal, unlike LINE_ID. Null means no count was stored, which is not
        /// the same as 0.
        /// </summary>
        public decimal? PRODUCTIONCOLLECT_NUM { get; set; }
        public DateTime? PRODUCTION_DATE { get; set; }
        public string PRODUCTION_NUMBER { get; set; }
        public string QR_CLASS { get; set; }
        public string QR_CODE { get; set; }
        public string QR_NUMBER { get; set; }
        public string QR_TYPE { get; set; }
        public string RECEIPT_BILL { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string REWORK_TIME { get; set; }
        public string ROLL { get; set; }
        public string SEND_BILL { get; set; }
        public string SERIAL_NO { get; set; }
        public DateTime? SHIPPING_DATE { get; set; }
        public string SHIPPING_NUMBER { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        /// <summary>
        /// First half of the key. Only the pair with LINE_ID must be unique, so the same SKU_ID may
        /// appear on many rows.
        /// </summary>
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string STATE { get; set; }
        public DateTime? UPDATE_TIME { get; set; }
        public string WH_ID { get; set; }
        /// <summary>
        /// Held as a nullable decimal, while SHIPPING_ORDER_ID and the other id columns in this
        /// class are strings.
        /// </summary>
        public decimal? WORK_ORDER { get; set; }
        public string WORK_TIME { get; set; }
    }
}

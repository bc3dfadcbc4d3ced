/*
 * Maps the vinventory_udf_transfer view as a keyless Entity Framework Core type. Each row holds a
 * SKU, owner and vendor with the receipt date, AVAILABLE_QTY and the shelf-life fields
 * IS_SHELF_LIFE, SHELF_LIFE_DAYS and SHELF_LIFE_TYPE_SC, and every numeric and date column may be
 * NULL.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vinventory_udf_transfer: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vinventory_udf_transfer")]
    public partial class vinventory_udf_transfer
    {
        public decimal? AVAILABLE_QTY { get; set; }
        public string GUID { get; set; }
        public string IS_SHELF_LIFE { get; set; }
        public string LPN_REMARK { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public decimal? SHELF_LIFE_DAYS { get; set; }
        public string SHELF_LIFE_TYPE_SC { get; set; }
        public string SKU_ID { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}

/*
 * Maps erp_inv_compare_detail rows through EF Core, keyed by GUID, with one ERP quantity beside
 * one WMS quantity in each row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table erp_inv_compare_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("erp_inv_compare_detail")]
    public partial class erp_inv_compare_detail
    {
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// Non-nullable, like WMS_INV_QTY: a new object starts at 0 and is written as 0 unless set.
        /// </summary>
        public decimal ERP_INV_QTY { get; set; }
        public string FACTORY_CODE { get; set; }
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public DateTime? SYNC_DATE { get; set; }
        public decimal WMS_INV_QTY { get; set; }
    }
}

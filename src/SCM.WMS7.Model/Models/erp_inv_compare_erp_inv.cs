using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>
    /// The table erp_inv_compare_erp_inv: the ERP's stock lines that the ERP pull saves, its fields mapped by name
    /// (erp_inv_compare_set.ERP_FIELD_MAPPING) onto the stock columns that the compare groups and sums
    /// (those of erp_inv_compare_detail).
    /// </summary>
    [PrimaryKey(nameof(GUID))]
    [Table("erp_inv_compare_erp_inv")]
    public partial class erp_inv_compare_erp_inv
    {
        public DateTime? CREATED_DATE { get; set; }
        public decimal ERP_INV_QTY { get; set; }
        public string FACTORY_CODE { get; set; }
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string STORAGE_LOCATION { get; set; }
    }
}

/*
 * Maps erp_inv_compare_field_set rows through EF Core, keyed by GUID; each row sets one
 * ERP_COMPARE_FIELD beside one WMS_COMPARE_FIELD.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table erp_inv_compare_field_set: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("erp_inv_compare_field_set")]
    public partial class erp_inv_compare_field_set
    {
        public string ERP_COMPARE_FIELD { get; set; }
        /// <summary>
        /// Key; it must be set before adding, as string keys get no generated value.
        /// </summary>
        public string GUID { get; set; }
        public string WMS_COMPARE_FIELD { get; set; }
        public string WMS_INV_CONSTRAINT_ID { get; set; }
    }
}

/*
 * Maps erp_inv_compare_set rows through EF Core, keyed by GUID, with paired ERP and WMS group
 * fields and request settings, all stored as strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table erp_inv_compare_set: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("erp_inv_compare_set")]
    public partial class erp_inv_compare_set
    {
        public string ERP_FIELD_MAPPING { get; set; }
        public string ERP_GROUP_FIELD { get; set; }
        public string ERP_REQUEST_PARAMETER { get; set; }
        /// <summary>
        /// Held as a plain string, so no URL type or check applies at this level.
        /// </summary>
        public string ERP_REQUEST_URL { get; set; }
        public string GUID { get; set; }
        public string WMS_GROUP_FIELD { get; set; }
    }
}

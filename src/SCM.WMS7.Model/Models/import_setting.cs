/*
 * Maps import_setting rows through EF Core under a composite key of IMPORT_SETTING_ID then
 * IMPORT_TEMPLATE_ID, and holds its import_setting_detail rows in a list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table import_setting: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(IMPORT_SETTING_ID), nameof(IMPORT_TEMPLATE_ID))]
    [Table("import_setting")]
    public partial class import_setting
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// Non-nullable decimal, 0 on a new object unless set.
        /// </summary>
        public decimal IMPORT_MAX_COUNT { get; set; }
        public string IMPORT_SETTING_ID { get; set; }
        public string IMPORT_SHEET_NAME { get; set; }
        public string IMPORT_TEMPLATE_ID { get; set; }
        public string IMPORT_TYPE { get; set; }
        public string IS_DEFAULT { get; set; }
        public string IS_INSERT_DATA { get; set; }
        public string IS_SYS_CREATED { get; set; }
        public string IS_UPDATE_DATA { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is never null on a new object; it is virtual, so
        /// lazy-loading proxies can fill it when they are enabled.
        /// </summary>
        public virtual List<import_setting_detail> import_setting_detail { get; set; } = new List<import_setting_detail>();
    }
}

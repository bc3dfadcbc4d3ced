/*
 * Maps import_setting_detail rows through EF Core under a three-part key of IMPORT_SETTING_ID,
 * IMPORT_TEMPLATE_ID, then LINE_ID, and points back to its import_setting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table import_setting_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(IMPORT_SETTING_ID), nameof(IMPORT_TEMPLATE_ID), nameof(LINE_ID))]
    [Table("import_setting_detail")]
    public partial class import_setting_detail
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string FIELD_ID { get; set; }
        public string FIELD_NAME { get; set; }
        public string IMPORT_DEFAULT_VALUE { get; set; }
        public string IMPORT_NAME { get; set; }
        public decimal? IMPORT_SEQ_NO { get; set; }
        /// <summary>
        /// Together with IMPORT_TEMPLATE_ID, repeats the two key columns of import_setting and
        /// makes up the first two parts of this key.
        /// </summary>
        public string IMPORT_SETTING_ID { get; set; }
        public string IMPORT_SUB_SHEET_NAME { get; set; }
        public string IMPORT_SUB_TYPE { get; set; }
        public string IMPORT_TEMPLATE_ID { get; set; }
        /// <summary>
        /// Non-nullable decimal, unlike the nullable IMPORT_SEQ_NO; 0 unless set.
        /// </summary>
        public decimal IMPORT_TYPE_SEQ_NO { get; set; }
        public string IS_ALLOW_EDIT { get; set; }
        public string IS_IMPORT { get; set; }
        public string IS_KEY_FIELD { get; set; }
        public string IS_MUST_INPUT { get; set; }
        public string IS_PRIMARY_FIELD { get; set; }
        public string IS_SYS_MUST { get; set; }
        public string IS_UPDATE_DATA { get; set; }
        /// <summary>
        /// Third key part, so Find takes (setting ID, template ID, 1m) in that order.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
        /// <summary>
        /// Virtual navigation to the parent row; null until it is loaded or set.
        /// </summary>
        public virtual import_setting import_setting { get; set; }
    }
}

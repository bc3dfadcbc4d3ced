/*
 * Maps import_data rows through EF Core. Its FIELD_ID, IMPORT_SEQ_NO, IMPORT_SETTING_ID,
 * IMPORT_SUB_TYPE, IMPORT_TEMPLATE_ID, LINE_ID and WH_ID columns share names and types with
 * import_setting_detail.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table import_data: the columns the service layer reads and writes.</summary>
    [Table("import_data")]
    public partial class import_data
    {
        public string FIELD_ID { get; set; }
        public decimal? IMPORT_SEQ_NO { get; set; }
        public string IMPORT_SETTING_ID { get; set; }
        public string IMPORT_SUB_TYPE { get; set; }
        public string IMPORT_TEMPLATE_ID { get; set; }
        /// <summary>
        /// Non-nullable decimal, 0 unless set.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}

/*
 * Maps owner_alr_setting, one row per GUID, which ties an owner and a warehouse to a table name, a
 * field and a lot attribute field, plus replace and active flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table owner_alr_setting: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("owner_alr_setting")]
    public partial class owner_alr_setting
    {
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// OWNER_ID and WH_ID are not in the key, so an owner may hold any number of these rows.
        /// </summary>
        public string OWNER_ID { get; set; }
        public string WH_ID { get; set; }
        public string FIELD_NAME { get; set; }
        public string IS_REPLACE { get; set; }
        public string LOT_ATTR_FIELD { get; set; }
        public string TABLE_NAME_SC { get; set; }
    }
}

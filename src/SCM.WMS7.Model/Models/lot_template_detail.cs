/*
 * Maps the lot_template_detail table for EF Core with a composite key of LOT_TEMPLATE_ID and then
 * LOT_ATTR_FIELD, so a given attribute field appears at most once in a template.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table lot_template_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LOT_TEMPLATE_ID), nameof(LOT_ATTR_FIELD))]
    [Table("lot_template_detail")]
    public partial class lot_template_detail
    {
        public string IS_ACTIVE { get; set; }
        public string LOT_ATTR_DEFAULT_IN { get; set; }
        public string LOT_ATTR_DEFAULT_OT { get; set; }
        /// <summary>
        /// LOT_ATTR_FIELD is the second key part, and Find takes the template id first and this
        /// field second. On a tracked row it cannot be changed; a different field means a different
        /// row.
        /// </summary>
        public string LOT_ATTR_FIELD { get; set; }
        public string LOT_ATTR_LABEL { get; set; }
        public string LOT_ATTR_MANDATORY_IN { get; set; }
        public string LOT_ATTR_MANDATORY_KEY { get; set; }
        public string LOT_ATTR_NO { get; set; }
        public string LOT_ATTR_RF_VISIBLE { get; set; }
        /// <summary>
        /// LOT_ATTR_SEQNO is the only non-string column, a nullable decimal, so an unset sequence
        /// number is stored as null rather than 0.
        /// </summary>
        public decimal? LOT_ATTR_SEQNO { get; set; }
        public string LOT_ATTR_TYPE { get; set; }
        public string LOT_ATTR_VALUE { get; set; }
        public string LOT_ATTR_WEB_VISIBLE { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        public string WCS_USE_FIELD { get; set; }
        /// <summary>
        /// WH_ID is an ordinary column and not part of the key, so one template cannot keep
        /// separate rows for the same field in different warehouses.
        /// </summary>
        public string WH_ID { get; set; }
    }
}

/*
 * Maps pack, one row per PACK_ID, with its code, name, one user-defined column and audit columns,
 * together with the pack_detail rows for its levels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table pack: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PACK_ID))]
    [Table("pack")]
    public partial class pack
    {
        public string DOMAIN_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
        public string PACK_CODE { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_NAME { get; set; }
        public string PACK_UDF1 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
        /// <summary>
        /// The pack_detail list starts empty. On a loaded pack it stays empty unless the query
        /// includes it or lazy loading fills it.
        /// </summary>
        public virtual List<pack_detail> pack_detail { get; set; } = new List<pack_detail>();
    }
}

/*
 * Maps tt_wmszfc_receiving_restriction rows for EF Core, keyed by GUID, so the same OWNER_ID and
 * SKU_ID may appear on several rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_wmszfc_receiving_restriction: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("tt_wmszfc_receiving_restriction")]
    public partial class tt_wmszfc_receiving_restriction
    {
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// Nullable, so a row may hold no produce date.
        /// </summary>
        public DateTime? PRODUCE_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}

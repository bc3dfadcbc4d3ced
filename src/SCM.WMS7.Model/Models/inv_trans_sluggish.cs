/*
 * Maps inv_trans_sluggish as a keyless EF Core entity. Its rows are never change-tracked and
 * SaveChanges cannot insert, update or delete them, and TRANS_ID is not treated as a key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_trans_sluggish: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("inv_trans_sluggish")]
    public partial class inv_trans_sluggish
    {
        public string OWNER_ID { get; set; }
        public decimal? QTY { get; set; }
        public string SKU_ID { get; set; }
        public DateTime? TRANS_DATE { get; set; }
        public string TRANS_ID { get; set; }
        public string TRANS_TYPE { get; set; }
    }
}

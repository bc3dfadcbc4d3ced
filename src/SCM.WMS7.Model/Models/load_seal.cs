/*
 * Maps the load_seal table keyed by SEAL_ID alone, so a seal value can appear in only one row
 * whatever its LOAD_ID. LINE_ID is a non-nullable decimal that inserts 0 when unset, and
 * SEAL_ACTIVE is a string flag, not a bool.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table load_seal: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SEAL_ID))]
    [Table("load_seal")]
    public partial class load_seal
    {
        public DateTime? CREATED_TIME { get; set; }
        public string CREATED_WHO { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOAD_ID { get; set; }
        public string SEAL_ACTIVE { get; set; }
        public DateTime? SEAL_DATE { get; set; }
        public string SEAL_ID { get; set; }
        public string SEAL_PEOPLE { get; set; }
        public string SEAL_SUBSTITUTE { get; set; }
        public string SEAL_TYPE { get; set; }
    }
}

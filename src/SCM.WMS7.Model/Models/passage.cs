/*
 * Maps passage rows keyed by the decimal PASSAGE_ID, with a name, a status, putaway and putdown
 * port locations and a buffer quantity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table passage: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PASSAGE_ID))]
    [Table("passage")]
    public partial class passage
    {
        public decimal PASSAGE_ID { get; set; }
        /// <summary>
        /// Nullable, so a NULL buffer quantity reads back as null. Lifted arithmetic on it also
        /// gives null, e.g. null + 2 is null and not 2.
        /// </summary>
        public decimal? PUTAWAY_BUFFER_QTY { get; set; }
        public string PUTAWAY_PORT_LOC { get; set; }
        public string PUTDOWN_PORT_LOC { get; set; }
        public string STATUS { get; set; }
        public string PASSAGE_NAME { get; set; }
    }
}

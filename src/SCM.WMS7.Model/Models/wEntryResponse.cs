using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wEntryResponse: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("wEntryResponse")]
    public partial class wEntryResponse
    {
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string assBillNo { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string entryCode { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string entryID { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string rspCode { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string rspMsg { get; set; }
    }
}

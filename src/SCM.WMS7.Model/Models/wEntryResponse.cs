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
        public string assBillNo { get; set; }
        public string entryCode { get; set; }
        public string entryID { get; set; }
        public string rspCode { get; set; }
        public string rspMsg { get; set; }
    }
}

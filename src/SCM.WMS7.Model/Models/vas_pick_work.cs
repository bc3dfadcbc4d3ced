using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table vas_pick_work: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vas_pick_work")]
    public partial class vas_pick_work
    {
        public string OWNER_ID { get; set; }
        public string RF_USERNAME { get; set; }
        public string VAS_ORDER_ID { get; set; }
    }
}

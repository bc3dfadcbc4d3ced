using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_brinezo_call_message: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("tt_brinezo_call_message")]
    public partial class tt_brinezo_call_message
    {
        public DateTime? CREATED_DATE { get; set; }
    }
}

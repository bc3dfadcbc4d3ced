using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_replenishment: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_replenishment")]
    public partial class v_replenishment
    {
        public string REPLENISHMENT_ID { get; set; }
    }
}

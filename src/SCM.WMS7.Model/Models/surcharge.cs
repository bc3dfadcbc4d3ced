using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table surcharge: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SURCHARGE_ID))]
    [Table("surcharge")]
    public partial class surcharge
    {
        public string SURCHARGE_ID { get; set; }
    }
}

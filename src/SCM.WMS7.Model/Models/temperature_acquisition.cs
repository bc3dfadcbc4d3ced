using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table temperature_acquisition: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("temperature_acquisition")]
    public partial class temperature_acquisition
    {
        public int ID { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table pfep: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PFEP_ID))]
    [Table("pfep")]
    public partial class pfep
    {
        public string PFEP_ID { get; set; }
    }
}

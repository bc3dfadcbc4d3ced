using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table production_statistical: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PRODUCTION_STATISTICAL_ID))]
    [Table("production_statistical")]
    public partial class production_statistical
    {
        public string PRODUCTION_STATISTICAL_ID { get; set; }
        public int STATUS { get; set; }
    }
}

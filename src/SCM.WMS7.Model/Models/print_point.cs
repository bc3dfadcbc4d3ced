using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table print_point: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PRINT_POINT_ID))]
    [Table("print_point")]
    public partial class print_point
    {
        public string PRINT_POINT_ID { get; set; }
        public string PRINT_POINT_NAME { get; set; }
    }
}

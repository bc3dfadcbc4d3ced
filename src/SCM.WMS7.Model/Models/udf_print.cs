using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table udf_print: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(UDF_PRINT_ID))]
    [Table("udf_print")]
    public partial class udf_print
    {
        public string UDF_PRINT_ID { get; set; }
    }
}

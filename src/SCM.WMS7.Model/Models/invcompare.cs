using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table invcompare: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(INVCOMPARE_ID))]
    [Table("invcompare")]
    public partial class invcompare
    {
        public string INVCOMPARE_ID { get; set; }
        public string INV_COUNT_NO { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
    }
}

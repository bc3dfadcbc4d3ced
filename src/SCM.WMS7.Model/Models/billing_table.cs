using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_table: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(VALUE_TABLE))]
    [Table("billing_table")]
    public partial class billing_table
    {
        public string TABLE_NAME { get; set; }
        public string TABLE_NAME_EN { get; set; }
        public string VALUE_TABLE { get; set; }
        public string VALUE_TABLE_DTO { get; set; }
    }
}

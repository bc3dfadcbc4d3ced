using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table constraints: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CONSTRAINT_ID))]
    [Table("constraints")]
    public partial class constraints
    {
        public string CONSTRAINT_ID { get; set; }
        public string CONSTRAINT_SQL { get; set; }
        public string CONSTRAINT_TYPE { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}

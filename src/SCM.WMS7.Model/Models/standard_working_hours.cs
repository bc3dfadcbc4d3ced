using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table standard_working_hours: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(WSWH_ID))]
    [Table("standard_working_hours")]
    public partial class standard_working_hours
    {
        public string WSWH_ID { get; set; }
        public string WSWH_STEP { get; set; }
        public string WSWH_TYPE { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table customization_status: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(STATUS_ID))]
    [Table("customization_status")]
    public partial class customization_status
    {
        public string STATUS_DESC { get; set; }
        public string STATUS_ID { get; set; }
        public string STATUS_TYPE { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table norveria_productuse_record: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("norveria_productuse_record")]
    public partial class norveria_productuse_record
    {
        public string ID { get; set; }
        public string LPN_ID { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table produce_scrap_rejects: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PRODUCE_SCRAP_ID), nameof(LINE_ID))]
    [Table("produce_scrap_rejects")]
    public partial class produce_scrap_rejects
    {
        public int LINE_ID { get; set; }
        public string PRODUCE_SCRAP_ID { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table load_serial: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LOAD_ID))]
    [Table("load_serial")]
    public partial class load_serial
    {
        public string LOAD_ID { get; set; }
        public string WAVE_SETUP_CODE { get; set; }
        public string WAVE_SETUP_DESCR { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table copy_data_config: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(COPY_DATA_CONFIG_ID))]
    [Table("copy_data_config")]
    public partial class copy_data_config
    {
        public string COPY_CONFIG { get; set; }
        public string COPY_DATA_CONFIG_ID { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sampling_ratio: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("sampling_ratio")]
    public partial class sampling_ratio
    {
        public string ID { get; set; }
        public string LOGICAL_WH_ID { get; set; }
        public int SAMPLING_RATIO_COEFFICIENT { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave_pallet_estimation: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(WAVE_ID))]
    [Table("wave_pallet_estimation")]
    public partial class wave_pallet_estimation
    {
        public string CUSTOMER_ID { get; set; }
        public string IS_EDI_SYNC { get; set; }
        public string WAVE_ID { get; set; }
    }
}

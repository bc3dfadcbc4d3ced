using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table area_use_carton_setting: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(AREA_USE_CARTON_SETTING_ID))]
    [Table("area_use_carton_setting")]
    public partial class area_use_carton_setting
    {
        public string AREA_USE_CARTON_SETTING_ID { get; set; }
        public string AUCC_ID { get; set; }
        public string DESTINATION_PROVINCE { get; set; }
        public string ORIGINATING_PROVINCE { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table area_use_carton_setting: the columns the service layer reads and writes.</summary>
    /// <remarks>Keyed by AUCC_ID, the id AreaUseCartonSettingService.Create gives a route and Get(id) finds it by.</remarks>
    [PrimaryKey(nameof(AUCC_ID))]
    [Table("area_use_carton_setting")]
    public partial class area_use_carton_setting
    {
        public string AREA { get; set; }
        public string AUCC_ID { get; set; }
        public string DESTINATION_PROVINCE { get; set; }
        public string DISTRIBUTION_PACKAGING_TYPE { get; set; }
        public string ORIGINATING_PROVINCE { get; set; }
    }
}

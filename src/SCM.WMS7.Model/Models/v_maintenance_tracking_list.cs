using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_maintenance_tracking_list: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(MAINTENANCE_TRACKING_ID))]
    [Table("v_maintenance_tracking_list")]
    public partial class v_maintenance_tracking_list
    {
        public string MAINTENANCE_TRACKING_ID { get; set; }
    }
}

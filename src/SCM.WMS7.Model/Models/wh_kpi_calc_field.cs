using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wh_kpi_calc_field: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("wh_kpi_calc_field")]
    public partial class wh_kpi_calc_field
    {
    }
}

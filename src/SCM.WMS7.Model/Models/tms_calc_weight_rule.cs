using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tms_calc_weight_rule: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("tms_calc_weight_rule")]
    public partial class tms_calc_weight_rule
    {
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table adjm_gen_rule_criteria_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("adjm_gen_rule_criteria_detail")]
    public partial class adjm_gen_rule_criteria_detail
    {
    }
}

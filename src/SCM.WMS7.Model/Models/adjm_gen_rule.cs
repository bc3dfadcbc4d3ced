using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table adjm_gen_rule: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("adjm_gen_rule")]
    public partial class adjm_gen_rule
    {
    }
}

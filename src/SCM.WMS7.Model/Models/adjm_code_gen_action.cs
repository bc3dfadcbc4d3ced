using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table adjm_code_gen_action: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("adjm_code_gen_action")]
    public partial class adjm_code_gen_action
    {
    }
}

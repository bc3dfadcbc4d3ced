using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_attrset_rule: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("inv_attrset_rule")]
    public partial class inv_attrset_rule
    {
    }
}

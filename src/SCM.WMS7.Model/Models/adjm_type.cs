using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table adjm_type: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("adjm_type")]
    public partial class adjm_type
    {
    }
}

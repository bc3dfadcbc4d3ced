using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wm_standard_lut: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("wm_standard_lut")]
    public partial class wm_standard_lut
    {
    }
}

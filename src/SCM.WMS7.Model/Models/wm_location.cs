using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wm_location: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("wm_location")]
    public partial class wm_location
    {
    }
}

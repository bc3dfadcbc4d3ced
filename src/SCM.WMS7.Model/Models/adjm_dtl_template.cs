using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table adjm_dtl_template: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("adjm_dtl_template")]
    public partial class adjm_dtl_template
    {
    }
}

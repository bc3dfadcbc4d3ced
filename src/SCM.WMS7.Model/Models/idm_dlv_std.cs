using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table idm_dlv_std: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("idm_dlv_std")]
    public partial class idm_dlv_std
    {
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_TimeFrameData: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_TimeFrameData")]
    public partial class v_TimeFrameData
    {
    }
}

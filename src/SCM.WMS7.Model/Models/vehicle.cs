using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table vehicle: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vehicle")]
    public partial class vehicle
    {
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table ecp_carrier_service: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("ecp_carrier_service")]
    public partial class ecp_carrier_service
    {
    }
}

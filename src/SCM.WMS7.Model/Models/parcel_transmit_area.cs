using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table parcel_transmit_area: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("parcel_transmit_area")]
    public partial class parcel_transmit_area
    {
    }
}

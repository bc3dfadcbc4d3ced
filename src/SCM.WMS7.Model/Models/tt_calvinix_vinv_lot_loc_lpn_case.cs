using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_calvinix_vinv_lot_loc_lpn_case: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("tt_calvinix_vinv_lot_loc_lpn_case")]
    public partial class tt_calvinix_vinv_lot_loc_lpn_case
    {
    }
}

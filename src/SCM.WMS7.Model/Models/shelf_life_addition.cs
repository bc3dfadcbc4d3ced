using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shelf_life_addition: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("shelf_life_addition")]
    public partial class shelf_life_addition
    {
    }
}

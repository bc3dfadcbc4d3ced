using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vinv_grpcardorloc_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vinv_grpcardorloc_detail")]
    public partial class vinv_grpcardorloc_detail
    {
    }
}

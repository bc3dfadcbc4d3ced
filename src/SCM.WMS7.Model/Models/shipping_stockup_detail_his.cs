using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_stockup_detail_his: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("shipping_stockup_detail_his")]
    public partial class shipping_stockup_detail_his
    {
    }
}

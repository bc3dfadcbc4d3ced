using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table exppress_companyto_suppliercode: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("exppress_companyto_suppliercode")]
    public partial class exppress_companyto_suppliercode
    {
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_barcode_ver_scanrecord: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("tt_barcode_ver_scanrecord")]
    public partial class tt_barcode_ver_scanrecord
    {
        public string GUID { get; set; }
    }
}

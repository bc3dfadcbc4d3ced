using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_dorletix_pack_barcode: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(BARCODE_ID))]
    [Table("tt_dorletix_pack_barcode")]
    public partial class tt_dorletix_pack_barcode
    {
        public string BARCODE_ID { get; set; }
        public string B_UDF2 { get; set; }
        public string B_UDF3 { get; set; }
        public string EDI_SYNC_FLG { get; set; }
    }
}

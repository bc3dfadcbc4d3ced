using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_lpnew_serial: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("tt_lpnew_serial")]
    public partial class tt_lpnew_serial
    {
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public string QUERY_TYPE { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table should_sync_lf_http_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("should_sync_lf_http_detail")]
    public partial class should_sync_lf_http_detail
    {
        public decimal ds_key { get; set; }
        public string parent_api_api_id { get; set; }
        public bool status { get; set; }
    }
}

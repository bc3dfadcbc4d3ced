using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table converge_review_record: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("converge_review_record")]
    public partial class converge_review_record
    {
        public string CRATE_ID { get; set; }
        public string GUID { get; set; }
        public DateTime? RECORD_DATE { get; set; }
        public DateTime? SCAN_DATE { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table abnormal_work_order: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ABNORMAL_WORK_ORDER_ID))]
    [Table("abnormal_work_order")]
    public partial class abnormal_work_order
    {
        public string ABNORMAL_STATUS_SC { get; set; }
        public string ABNORMAL_WORK_ORDER_ID { get; set; }
    }
}

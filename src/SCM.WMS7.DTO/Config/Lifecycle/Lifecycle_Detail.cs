using System;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.DTO.Config.Lifecycle
{
    /// <summary>The table lifecycle_detail: a status change of a lifecycle's process (LifecycleService), keyed by its UUID.</summary>
    [PrimaryKey(nameof(UUID))]
    [Table("lifecycle_detail")]
    public class Lifecycle_Detail
    {
        public string UUID { get; set; }
        public string CHG_TYPE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string PROCESS_ID { get; set; }
        public string STATUS { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}

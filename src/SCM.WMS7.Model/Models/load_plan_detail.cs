/*
 * Maps the load_plan_detail table keyed by GUID alone. LOAD_ID and LINE_ID are ordinary columns,
 * so unlike load_order_detail the table may hold several rows for the same load and line. The ten
 * O_UDF columns are free strings that a new instance leaves null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table load_plan_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("load_plan_detail")]
    public partial class load_plan_detail
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOAD_ID { get; set; }
        public string O_UDF1 { get; set; }
        public string O_UDF10 { get; set; }
        public string O_UDF2 { get; set; }
        public string O_UDF3 { get; set; }
        public string O_UDF4 { get; set; }
        public string O_UDF5 { get; set; }
        public string O_UDF6 { get; set; }
        public string O_UDF7 { get; set; }
        public string O_UDF8 { get; set; }
        public string O_UDF9 { get; set; }
        public string WH_ID { get; set; }
    }
}

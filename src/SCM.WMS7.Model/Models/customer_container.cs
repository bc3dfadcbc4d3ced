/*
 * Maps customer_container rows keyed by an int ID, so CUSTOMER_ID and CONTAINER_SYS_CODE can
 * repeat across rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table customer_container: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("customer_container")]
    public partial class customer_container
    {
        public string CONTAINER_SYS_CODE { get; set; }
        public string CUSTOMER_ID { get; set; }
        /// <summary>
        /// EF Core by convention treats a single int key as generated on add, so a new row left at
        /// ID 0 takes its value from the database on insert.
        /// </summary>
        public int ID { get; set; }
        public string REMARK { get; set; }
        public int? SKU_COUNT_LIMIT { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
        public string UDF3 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        /// <summary>
        /// VOLUME_LIMIT and WEIGHT_LIMIT are non-nullable and default to 0 on a new row, whereas
        /// SKU_COUNT_LIMIT is nullable.
        /// </summary>
        public decimal VOLUME_LIMIT { get; set; }
        public decimal WEIGHT_LIMIT { get; set; }
        public string CONTAINER_DESCRIPTION { get; set; }
    }
}

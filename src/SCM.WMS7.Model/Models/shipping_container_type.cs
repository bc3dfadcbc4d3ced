/*
 * Maps rows of shipping_container_type through Entity Framework Core, keyed by the int ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_container_type: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("shipping_container_type")]
    public partial class shipping_container_type
    {
        public string CONTAINER_DESCRIPTION { get; set; }
        public string CONTAINER_SYS_CODE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// As a single int key, ID is treated by EF as generated on add, so leaving it 0 tells EF
        /// the value is to come from the database on insert.
        /// </summary>
        public int ID { get; set; }
        public decimal? SCONTAINER_QTY { get; set; }
        /// <summary>
        /// SHIPPING_CONTAINER_ID is a plain text column here, not the key.
        /// </summary>
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
        public string UDF3 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}

/*
 * Maps one row of distribute_customer for Entity Framework Core, keyed on DISTRIBUTE_CUSTOMER_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table distribute_customer: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(DISTRIBUTE_CUSTOMER_ID))]
    [Table("distribute_customer")]
    public partial class distribute_customer
    {
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string DISTRIBUTE_CUSTOMER_ID { get; set; }
        /// <summary>
        /// EF Core delimits identifiers in the SQL it generates, so a LINQ query works with this
        /// column. Hand-written SQL must quote GROUP itself.
        /// </summary>
        public string GROUP { get; set; }
        /// <summary>
        /// Not the key. Uniqueness is only enforced through DISTRIBUTE_CUSTOMER_ID.
        /// </summary>
        public string GUID { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// Non-nullable, so a row without a set priority carries 0.
        /// </summary>
        public decimal PRIORITY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string WAVE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}

/*
 * Maps the load_transfer table keyed by the string ID, which EF Core does not generate, so the
 * caller supplies it. TOTAL_CASE, VOLUME and WEIGHT are non-nullable decimals that insert 0 when
 * unset, and the remaining columns are strings that start null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table load_transfer: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("load_transfer")]
    public partial class load_transfer
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string ID { get; set; }
        public string LOAD_ID { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string OWNER_ID { get; set; }
        public string SITE_ID { get; set; }
        public decimal TOTAL_CASE { get; set; }
        public string TO_OWNER_ID { get; set; }
        public string TO_SITE_ID { get; set; }
        public decimal VOLUME { get; set; }
        public decimal WEIGHT { get; set; }
    }
}

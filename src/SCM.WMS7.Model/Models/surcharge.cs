/*
 * Maps the surcharge table for Entity Framework Core with SURCHARGE_ID as the key. Its creation
 * and update stamps are nullable DateTime values that stay null until set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table surcharge: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SURCHARGE_ID))]
    [Table("surcharge")]
    public partial class surcharge
    {
        public string SURCHARGE_ID { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// RENT_ID is a plain string column, and the class declares no navigation to another
        /// entity.
        /// </summary>
        public string RENT_ID { get; set; }
        public string SURCHARGE_NAME { get; set; }
        public string SURCHARGE_STATUS_SC { get; set; }
        public string SURCHARGE_TYPE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}

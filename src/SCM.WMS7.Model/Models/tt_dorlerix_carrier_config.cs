/*
 * Maps tt_dorlerix_carrier_config rows for EF Core under the string key ID, linking a CARRIER_ID
 * to a CONSTRAINT_ID with a priority.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_dorlerix_carrier_config: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("tt_dorlerix_carrier_config")]
    public partial class tt_dorlerix_carrier_config
    {
        public string CARRIER_ID { get; set; }
        public string CONSTRAINT_ID { get; set; }
        public string ID { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// Required, so an unset priority is saved as 0.
        /// </summary>
        public decimal PRIORITY { get; set; }
    }
}

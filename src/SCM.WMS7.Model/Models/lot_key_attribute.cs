/*
 * Maps the lot_key_attribute table for Entity Framework Core as plain string columns, with KEY_LOT
 * as the sole key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table lot_key_attribute: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(KEY_LOT))]
    [Table("lot_key_attribute")]
    public partial class lot_key_attribute
    {
        /// <summary>
        /// As the whole primary key, two tracked rows with the same KEY_LOT conflict in one
        /// context.
        /// </summary>
        public string KEY_LOT { get; set; }
        public string LKA_UDF1 { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
    }
}

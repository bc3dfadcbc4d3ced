/*
 * Entity Framework Core maps this class onto receipt_validation_detail with RECEIPT_ID as the key,
 * so the context tracks at most one row per receipt id and GUID is an ordinary column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_validation_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RECEIPT_ID))]
    [Table("receipt_validation_detail")]
    public partial class receipt_validation_detail
    {
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_ID { get; set; }
        public string VALIDATION_TYPE { get; set; }
    }
}

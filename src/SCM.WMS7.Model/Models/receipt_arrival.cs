/*
 * Maps one receipt_arrival row for EF Core. The key is RECEIPT_ID alone, so each receipt id has at
 * most one arrival row, holding the expected and actual arrival dates and who confirmed arrival
 * and when.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_arrival: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RECEIPT_ID))]
    [Table("receipt_arrival")]
    public partial class receipt_arrival
    {
        public DateTime? ACTUAL_ARRIVAL_DATE { get; set; }
        public string ARRIVAL_CONFIRM_BY { get; set; }
        public DateTime? ARRIVAL_CONFIRM_DATE { get; set; }
        public DateTime? EXPECTED_ARRIVAL_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public string WH_ID { get; set; }
    }
}

/*
 * Maps the table wave_detail_recall_record, keyed by GUID. EF Core tracks and saves each row by
 * that key, so a new row needs a unique GUID set before insert.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave_detail_recall_record: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("wave_detail_recall_record")]
    public partial class wave_detail_recall_record
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string GUID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        /// <summary>
        /// An ordinary column, not part of the key.
        /// </summary>
        public string WAVE_ID { get; set; }
    }
}

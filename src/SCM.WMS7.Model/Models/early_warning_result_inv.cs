/*
 * Maps one row of early_warning_result_inv for Entity Framework Core, keyed on GUID. It is
 * declared as an IEarlyWarningResult and records, for one rule line, an inventory position with
 * its location, container, lot, dates and quantities.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table early_warning_result_inv: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("early_warning_result_inv")]
    public partial class early_warning_result_inv : SCM.WMS7.DTO.Enum.EarlyWarning.IEarlyWarningResult
    {
        /// <summary>
        /// AVAILABLE_QTY and INV_QTY are non-nullable, so both read as 0 on a new instance and a
        /// NULL in either column cannot be loaded.
        /// </summary>
        public decimal AVAILABLE_QTY { get; set; }
        public string EARLY_WARNING_RULE_ID { get; set; }
        public decimal EARLY_WARNING_RULE_LINE_ID { get; set; }
        /// <summary>
        /// The sole key. Rule id and rule line are plain columns, so one rule line can yield many
        /// result rows.
        /// </summary>
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public string VENDOR_ID { get; set; }
        public string CASE_ID { get; set; }
        /// <summary>
        /// EXPIRE_DATE, PRODUCE_DATE and RECEIPT_DATE are nullable, so date comparisons have to
        /// allow for a missing value.
        /// </summary>
        public DateTime? EXPIRE_DATE { get; set; }
        public decimal INV_QTY { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}

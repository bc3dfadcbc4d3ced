/*
 * Maps one row of early_warning_result_contract for Entity Framework Core, keyed on GUID. It is
 * declared as an IEarlyWarningResult, as early_warning_result_inv is, and both carry
 * EARLY_WARNING_RULE_ID, EARLY_WARNING_RULE_LINE_ID and GUID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table early_warning_result_contract: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("early_warning_result_contract")]
    public partial class early_warning_result_contract : SCM.WMS7.DTO.Enum.EarlyWarning.IEarlyWarningResult
    {
        public string CHARGE_OBJECT_ID { get; set; }
        public string CONTRACT_TYPE_SC { get; set; }
        public string EARLY_WARNING_RULE_ID { get; set; }
        /// <summary>
        /// Non-nullable decimal, so a result row always names a rule line, 0 if unset.
        /// </summary>
        public decimal EARLY_WARNING_RULE_LINE_ID { get; set; }
        public string GUID { get; set; }
    }
}

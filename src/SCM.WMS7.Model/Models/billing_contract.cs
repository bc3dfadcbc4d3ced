/*
 * Maps billing_contract rows keyed by CONTRACT_ID, holding the charged party, currency, validity
 * dates, status and audit fields. An attribute pairs it with BillingContractQueryDTO for mapping.
 * Two sets of update stamps sit side by side: UPDATED_BY with UPDATED_DATE as a DateTime?, and
 * LAST_UPDATED_BY with LAST_UPDATED_DTTM as a string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_contract: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CONTRACT_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.BillingContractQueryDTO))]
    [Table("billing_contract")]
    public partial class billing_contract
    {
        public string BILLING_CONTRACT_UDF2 { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public string CHARGE_OBJECT_NAME { get; set; }
        public string COMPANY_ID { get; set; }
        public string CONTRACT_CLAUSSE_SC { get; set; }
        public string CONTRACT_ID { get; set; }
        public string CONTRACT_NAME { get; set; }
        public string CONTRACT_REMARK { get; set; }
        public string CONTRACT_MATCHING_TIMING_SC { get; set; }
        public string CONTRACT_TYPE_SC { get; set; }
        public string CURRENCY_SC { get; set; }
        public string DATA_SOURCE_SC { get; set; }
        public string DECIMAL_DISPOSE_SC { get; set; }
        /// <summary>
        /// Both dates are nullable, and nothing here checks that EFFECTIVE_DATE comes before
        /// EXPIRATION_DATE.
        /// </summary>
        public DateTime? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRATION_DATE { get; set; }
        public string IS_AUTO_AUDIT_CREDENCE { get; set; }
        public string IS_CONTAIN_BREAK { get; set; }
        public string IS_TAX_INCLUDED { get; set; }
        public string LAST_UPDATED_BY { get; set; }
        /// <summary>
        /// Kept as a string rather than a DateTime, so it cannot be compared as a date without
        /// parsing.
        /// </summary>
        public string LAST_UPDATED_DTTM { get; set; }
        public string RECEIVABLE_TYPE_SC { get; set; }
        /// <summary>
        /// A nullable decimal, unlike the int STATUS of billing_contract_status.
        /// </summary>
        public decimal? STATUS { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}

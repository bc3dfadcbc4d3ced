/*
 * One billing charge for an order under a contract: who is charged, the contract and contrast
 * details, the charge lines and rates, the total, and the ids of the receivables and payables it
 * produced.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
namespace SCM.WMS7.DTO.Other
{
    public class BillingCharge
    {
        public string BILLING_BUSINESS_TYPE_SC { get; set; }
        public string BILLING_EXTERN_ORDER_ID { get; set; }
        public string BILLING_ORDER_ID { get; set; }
        public List<BillingChargeLine> BillingChargeLines { get; set; }
        /// <summary>
        /// BillingRates, PAYABLE_IDS and RECEIVABLE_IDS start as empty lists, so they can be added
        /// to without a null check, while BillingChargeLines and rateitem stay null until assigned.
        /// </summary>
        public List<v_contract_rate_charge> BillingRates { get; set; } = new List<v_contract_rate_charge>();
        public string CHARGE_OBJECT_ID { get; set; }
        public string CHARGE_OBJECT_NAME { get; set; }
        public string CONTRACT_ID { get; set; }
        public string CONTRACT_NAME { get; set; }
        public string CONTRACT_TYPE_SC { get; set; }
        public string CONTRAST_CHARGE_TYPE { get; set; }
        public DateTime? CONTRAST_DATE { get; set; }
        public string CONTRAST_TYPE { get; set; }
        /// <summary>The payables and receivables a charge run saved: the billing service adds to them on a new charge.</summary>
        public List<string> PAYABLE_IDS { get; set; } = new List<string>();
        public List<string> RECEIVABLE_IDS { get; set; } = new List<string>();
        public string RECEIVABLE_TYPE_SC { get; set; }
        /// <summary>
        /// A non-nullable decimal, so an uncomputed total reads as 0.
        /// </summary>
        public decimal TOTAL_CHARGE { get; set; }
        public string TRANSACTION_ID { get; set; }
        public List<v_contract_rate_charge> rateitem { get; set; }
    }
}

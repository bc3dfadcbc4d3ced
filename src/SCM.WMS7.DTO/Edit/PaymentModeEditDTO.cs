/*
 * Carries one payment mode keyed by PAYMENT_MODE_ID, with billing business, contract and
 * data-source codes, a charge object, a CREDENCE_DATE_FIELD string and a standard payment, plus
 * created and updated audit pairs.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PaymentModeEditDTO
    {
        public string PAYMENT_MODE_ID { get; set; }
        public string BILLING_BUSINESS_TYPE_SC { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public string CONTRACT_TYPE_SC { get; set; }
        public string CREATED_BY { get; set; }
        /// <summary>
        /// Both audit dates are nullable and stay null until set.
        /// </summary>
        public DateTime? CREATED_DATE { get; set; }
        public string CREDENCE_DATE_FIELD { get; set; }
        public string DATA_SOURCE_SC { get; set; }
        public string PAYMENT_MODE { get; set; }
        public string STANDARD_PAYMENT { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}

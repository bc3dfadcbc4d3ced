/*
 * A billing rate as edited, with its contract, charge type, price method, tax, validity dates and
 * minimum charge, together with three child lists: price lines in RateDetailList and two filter
 * lists.
 */
using System.Collections.Generic;
using System;
namespace SCM.WMS7.DTO.Edit
{
    public class BillingRateEditDTO
    {
        /// <summary>
        /// All three lists are null unless set, so a reader must check them before iterating.
        /// </summary>
        public List<BillingRateDataFilterEditDTO> BillRateDataFilterList { get; set; }
        public List<BillingRateFilterEditDTO> BillRateFilterList { get; set; }
        public string CHARGE_TYPE_SC { get; set; }
        public string CONTRACT_ID { get; set; }
        public DateTime? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRATION_DATE { get; set; }
        public string RATE_ID { get; set; }
        public string RATE_NAME { get; set; }
        public List<BillingRateDetailEditDTO> RateDetailList { get; set; }
        public string TIME_FRAME_ID { get; set; }
        public string WH_ID { get; set; }
        public string CALCULATE_TYPE { get; set; }
        public string DATA_SOURCE_SC { get; set; }
        /// <summary>
        /// LOW_CHARGE reads 0 when unsent, unlike the nullable TAX_RATE.
        /// </summary>
        public decimal LOW_CHARGE { get; set; }
        public string PRICE_METHOD_ID { get; set; }
        public string ST_RATE_ID { get; set; }
        public string TAX_CATEGORY { get; set; }
        public decimal? TAX_RATE { get; set; }
    }
}

/*
 * Header of a VAS charge, with its lines in DetailList, which stays null unless set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class VasChargeEditDTO
    {
        public string BILLING_BUSINESS_TYPE_SC { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public string CHARGE_OBJECT_NAME { get; set; }
        public string CHARGE_ORDER_ID { get; set; }
        public string CONTRACT_TYPE_SC { get; set; }
        public string CURRENCY_SC { get; set; }
        public List<VasChargeDetailEditDTO> DetailList { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string RECEIVABLE_TYPE_SC { get; set; }
        /// <summary>
        /// VAS_BILLING_DATE is a non-nullable DateTime, so an unset value reads DateTime.MinValue.
        /// VAS_CHARGE_STATUS is a decimal, not a string code.
        /// </summary>
        public DateTime VAS_BILLING_DATE { get; set; }
        public string VAS_CHARGE_ID { get; set; }
        public decimal VAS_CHARGE_STATUS { get; set; }
    }
}

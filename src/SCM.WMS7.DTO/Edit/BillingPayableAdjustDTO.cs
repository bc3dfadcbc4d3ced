/*
 * Request to adjust a payable: header values such as charge object, contract type, invoice type,
 * date and status, plus its detail lines.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class BillingPayableAdjustDTO
    {
        public string BILLING_BUSINESS_TYPE_SC { get; set; }
        public string BILLING_EXTERN_ORDER_ID { get; set; }
        /// <summary>
        /// Null unless the caller sets it; each entry carries one line's charges and tax.
        /// </summary>
        public List<BillingPayableDetailEditDTO> BillingPayableDetailList { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public string CHARGE_OBJECT_NAME { get; set; }
        public string CONTRACT_TYPE_SC { get; set; }
        public string INVOICE_TYPE { get; set; }
        public DateTime? PAYABLE_DATE { get; set; }
        public string PAYABLE_ID { get; set; }
        public string PAYABLE_REMARK { get; set; }
        public string PAYABLE_UDF3 { get; set; }
        public string PAYABLE_UDF4 { get; set; }
        public string PAYMENT_MODE { get; set; }
        public int STATUS { get; set; }
        /// <summary>
        /// Nullable, so a missing total stays distinct from a total of zero.
        /// </summary>
        public decimal? TOTAL_RPAYABLE_CHARGE { get; set; }
    }
}

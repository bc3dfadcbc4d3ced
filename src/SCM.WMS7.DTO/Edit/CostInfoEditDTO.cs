/*
 * Carries a billing cost entry for editing: the bill's identity and type, the charge object,
 * payment details and amounts, the nested cost query rows and the receivable info. Amounts and
 * quantities such as BILL_TOTAL, COST_QTY and DISCOUNT_AMOUNT are strings, so any numeric parsing
 * happens in whatever code reads them.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class CostInfoEditDTO
    {
        public string BILLING_BUSINESS_TYPE_SC { get; set; }
        public string BILL_ID { get; set; }
        public string BILL_TOTAL { get; set; }
        public string BILL_TYPE { get; set; }
        public string BILL_TYPE_DESCR { get; set; }
        public string BILL_UDF9 { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public string CHARGE_OBJECT_NAME { get; set; }
        public string CHECK_COMPLETE { get; set; }
        /// <summary>
        /// Null unless set, so a reader must allow for a missing list as well as an empty one.
        /// </summary>
        public List<CostInfoQueryDTO> COST_INFO_QUERY_LIST { get; set; }
        public string COST_QTY { get; set; }
        public string DISCOUNT_AMOUNT { get; set; }
        public string GUID { get; set; }
        public string INVOICE_NUMBER { get; set; }
        /// <summary>
        /// Both discount flags are plain bools and default to false when omitted.
        /// </summary>
        public bool IS_CONTAIN_DISCOUNT { get; set; }
        public bool IS_NEED_CALCULATE_DISCOUNT { get; set; }
        public string OMS_ID { get; set; }
        public string ORDER_ID { get; set; }
        public string PAYMENT_COST { get; set; }
        public string PAYMENT_MODE { get; set; }
        public string PAYMENT_MODE_DESCR { get; set; }
        public string RECEIVABLE_PAYABLE_ID { get; set; }
        public ReceivableInfo ReceivableInfo { get; set; }
    }
}

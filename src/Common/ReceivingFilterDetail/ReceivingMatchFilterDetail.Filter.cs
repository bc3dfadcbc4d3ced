/*
 * Narrows receipt details to the lines whose remaining open quantity exactly equals the quantity
 * being received. The manager can then pick the line that fits the scan.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ReceivingFilterDetail
{
    public class ReceivingMatchFilterDetail : IReceivingFilterDetail
    {
        /// <summary>
        /// Always true, so the manager stops at this filter and returns its result, even when that
        /// result is empty.
        /// </summary>
        public bool IsValid
        {
            get { return true; }
        }

        public List<receipt_detail> Filter(IWmsWorkContext unity, List<receipt_detail> details, ReceivingFilterInfo filterInfo)
        {
            // A receiving quantity of zero or less turns filtering off and returns every detail.
            if (details.Count > 0 && filterInfo.ReceivingQty > 0)
            {
                //匹配入库数
                var receiptDetail = details.First();
                var validationRuleId = receiptDetail.RECEIPT_ID;
                var baseInfoService = unity.Resolve<BaseInfoService>();
                // The rule lookup uses the first detail's RECEIPT_ID, owner and SKU, and that one
                // rule applies to every line.
                var inRuleDetail = baseInfoService.GetValidationInRuleDetail(validationRuleId, receiptDetail.OWNER_ID, receiptDetail.SKU_ID);

                // Remaining quantity is expected minus received, minus rejected when the rule flag
                // is "Y". For example, expected 10, received 3, rejected 2 and flag Y leaves 5,
                // which matches a ReceivingQty of 5.
                return details.Where(n => (n.EXPECTED_QTY - n.RECEIVED_QTY - (inRuleDetail != null && "Y" == inRuleDetail.IS_OVERAGE_VALIDATION_REJECTED ? n.REJECTED_QTY : 0)) == filterInfo.ReceivingQty).ToList();
            }

            return details;
        }

        public ReceivingMatchFilterDetail()
        {
        }
    }
}

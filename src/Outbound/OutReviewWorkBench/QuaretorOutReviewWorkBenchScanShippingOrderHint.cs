/*
 * Shipping order scan hint that tells the operator to print the order's attachment and the
 * customer material label at the PC. It only answers for Str scans of orders whose partner
 * resolves to a customer and that have a UDF record.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;

namespace SCM.WMS7.Service.Outbound.OutReviewWorkBench
{
    /// <summary>
    /// QUARETOR 出库复核台：扫描呼出单，提示
    /// Sku类型   提示内容
    /// 所有货品  该订单 1920403252 需要打印附件+客户物料标签，请至PC端打印
    /// </summary>
    public partial class QuaretorOutReviewWorkBenchScanShippingOrderHint : OutReviewWorkBenchScanHintAbstract
    {
        private CacheParterData cacheParterData;

        public QuaretorOutReviewWorkBenchScanShippingOrderHint(IWmsWorkContext unity) : base(unity)
        {
            this.cacheParterData = unity.Resolve<CacheParterData>();
        }

        protected override HintType type => HintType.Err;

        public override string HintMsg()
        {
            var tradePartner = relatedData.GetParter();
            var udf = relatedData.GetUdf();
            var customer = cacheParterData.GetCustomer(tradePartner?.CUSTOMER_ID);

            if (data.Type != OutReviewOrderIdType.Str || customer == null ||
                udf == null)
            {
                return null;
            }

            // The attachment is named when the order's SO_REMARK is filled, and the label when the
            // customer's CUSTOMER_UDF6 is filled.
            var attachments = new List<string>();
            if (!string.IsNullOrEmpty(udf.SO_REMARK))
            {
                attachments.Add("附件");
            }

            if (!string.IsNullOrEmpty(customer.CUSTOMER_UDF6))
            {
                attachments.Add("客户物料标签");
            }

            if (!StringHelper.IsEmpty(attachments))
            {
                // The message names the order by ShippingOrderId, not by the scanned value.
                return $"该订单{data.ShippingOrderId} 需要打印{attachments.Plain("和")}，请至PC端打印";
            }

            return null;
        }
    }
}

/*
 * Holds the options for a review request: the scanned barcode, the review mode, settings for
 * user-defined packing detail fields, and flags for surplus review quantity and the owner code
 * check.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.DetailProcessor
{
    public class ShippingOrderReviewOptions : ShippingOrderOptions
    {
        public ShippingOrderReviewOptions()
        {
            // Callers that set no mode get SplitCode.
            this.Mode = PackingReviewMode.SplitCode;
        }
        /// <summary>
        /// 条码
        /// </summary>
        public string BarCode { get; set; }

        /// <summary>
        /// 复核模式
        /// </summary>
        public PackingReviewMode Mode { get; set; }

        /// <summary>
        /// 是否维护多余的复核量
        /// </summary>
        public bool IsKeepSurplusReviewQty { get; set; }

        /// <summary>
        /// 用户定义字段
        /// </summary>
        public UDFSettingDTO packingDetailListUdf { get; set; }

        /// <summary>
        /// 是否检查货主编码相同
        /// </summary>
        public bool IsNoCheckSameCustomerId { get; set; }
    }
}

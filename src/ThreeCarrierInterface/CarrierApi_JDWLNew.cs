/*
 * Switches the waybill request to the order-create path and reads the reply from a generic
 * success/data/msg envelope instead of the older result-code reply. The LOP-DN value comes from
 * the pay type, with "ECAP" as default. Before the base class parses the request template,
 * BuildData fills the product attributes placeholder and registers per-SKU packing totals.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO;
using System;
using System.Linq;
using Quantum.Framework;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 京东物流新版
    /// </summary>
    public class CarrierApi_JDWLNew : CarrierApi_JDWL
    {
        public CarrierApi_JDWLNew(IWmsWorkContext unity) : base(unity)
        {

        }

        protected override bool IsUsingParseTemplate => true;

        protected override string Method => "/ecap/v1/orders/create";
        /// <summary>
        /// Also the LOP-DN header value, because SetHttpInfo and GetWebResponse read this property.
        /// </summary>
        protected override string LOPDN => args?.Common?.PayType ?? "ECAP";
        /// <summary>
        /// A null or undeserializable reply gives flag false and a null waybill. The message is msg
        /// and subMsg joined by an arrow.
        /// </summary>
        protected override Result<string> ParseWebResponse(string response)
        {
            JDWLApiBaseResponse<JDWLOrdersCreateResponse> res = JsonConvert.DeserializeObject<JDWLApiBaseResponse< JDWLOrdersCreateResponse>>(response);

            return new Result<string>()
            {
                flag = res?.success ?? false,
                data = res?.data?.waybillCode,
                msg = string.Format("{0}——》{1}", res?.msg, res?.subMsg)
            };
        }

        protected override string BuildData(string orgData)
        {
            // A missing ProductAttrsJson becomes the literal null, so the template stays valid
            // JSON.
            orgData = orgData.Replace("@ProductAttrsJson@", Request.ProductAttrsJson ?? "null");

            // One entry per SKU, with quantities summed; lines of SKU A with 2 and 3 give totalQty
            // 5. Volume and gross weight come from the owner's SKU cache and are null for unknown
            // SKUs.
            var skus = this.ShippingPackingDetailList.GroupBy(g => g.SKU_ID).Select(s =>
            {
                var skuId = s.Key;
                var skuName = s.First().SKU_NAME;
                var totalQty = s.Sum(d => d.PACKING_QTY);
                return new { skuId, skuName, totalQty = totalQty.Value.ToIntNum(), volume = ownerInfoCache.GetSku(this.OwnerId, s.Key, false)?.VOLUME, weight = ownerInfoCache.GetSku(this.OwnerId, s.Key, false)?.GROSS_WGT };
            }).ToList();
            // Must be registered before base.BuildData so that the template's SkuPackingDetails
            // loop can find it.
            this.parseTemplateData.RegisterForeachParseData("SkuPackingDetails", skus);
            return base.BuildData(orgData);
        }
    }

    #region create response
    /// <summary>
    /// 下单接口响应
    /// </summary>
    public class JDWLOrdersCreateResponse
    {
        /// <summary>
        /// 京东物流承诺妥投时间
        /// </summary>
        public long deliveryPromiseTime { get; set; }

        /// <summary>
        /// 京东物流预估运费
        /// </summary>
        public decimal freightPre { get; set; }
        public bool needRetry { get; set; }
        public string orderCode { get; set; }

        /// <summary>
        /// 京东物流承诺取件时间
        /// </summary>
        public long pickupPromiseTime { get; set; }

        /// <summary>
        /// 京东物流运单号
        /// </summary>
        public string waybillCode { get; set; }

    }

    /// <summary>
    /// Reply envelope; ParseWebResponse reads success, data, msg and subMsg.
    /// </summary>
    public class JDWLApiBaseResponse<T>
    {
        public T data { get; set; }
        public int code { get; set; }
        public int mills { get; set; }
        public string msg { get; set; }
        public string requestId { get; set; }
        public string subMsg { get; set; }
        public bool success { get; set; }
    }
    #endregion



}

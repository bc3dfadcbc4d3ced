/*
 * Parameter types and a client for the main TMS web API at the configured TMS address. Every
 * parameter type inherits a token string from TmsApiClientParameters. GetTokenByApiKey and its Ex
 * variant call Oauth/GetToken through the base Push and always return a plain string. The
 * overridden Push unwraps ApiResult replies and throws a BusinessException when flag is false.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System;

namespace SCM.WMS7.Proxy.ThirdParty
{
    /// <summary>
    /// Base for TMS request bodies; derived types add order fields and inherit token, which callers
    /// set before sending.
    /// </summary>
    public class TmsApiClientParameters
    {
        public string token { get; set; }
    }

    /// <summary>
    /// 取得取消訂單的請求參數。
    /// </summary>
    public class DORVARO_CancelOrderParameters : TmsApiClientParameters
    {
        /// <summary>
        /// 订单号
        /// </summary>
        public string C_ORDER_NO { get; set; }

        /// <summary>
        /// 订单所属域
        /// </summary>
        public string DOMAIN_NAME { get; set; }

        /// <summary>
        /// 订单类型
        /// </summary>
        public string ORDER_TYPE { get; set; }

        /// <summary>
        /// 物流备注
        /// </summary>
        public string TRANSPORT_REMARK { get; set; }
    }

    /// <summary>
    /// 查询用户参数
    /// </summary>
    public class DORVAROGetCustomerIdParameters : TmsApiClientParameters
    {
        /// <summary>
        /// 单号
        /// </summary>
        public string PackageRemark { get; set; }
    }

    /// <summary>
    /// 传入托盘货上下架信息
    /// </summary>
    public class ShippingDataToTmsParameters: TmsApiClientParameters 
    {
        public string EXTERNAL_ORDER_ID { set; get; }////主订单号

        /// <summary>
        /// Shipment lines; nothing in this type checks the list, so a null or empty list is sent as
        /// it is.
        /// </summary>
        public System.Collections.Generic.List<SCM.WMS7.DTO.CustomsDeclaration.AlreLia.ShipItem> ITEMS { get; set; }
    }

    /// <summary>
    /// TMSApi
    /// </summary>
    public class TMSWebApiServiceClient : ServiceClient
    {
        /// <summary>
        /// ctor 构造方法
        /// </summary>
        public TMSWebApiServiceClient() : base(QuantumFrameWorkCoreConfig.GetApiUrl("TMS"))
        { }

        /// <summary>
        /// 获取Token
        /// </summary>
        /// <param name="apiKey"></param>
        /// <returns></returns>
        public string GetTokenByApiKey(string apiKey)
        {
            try
            {
                // Calls base.Push directly and so bypasses this class's override: the reply is
                // read as a plain ApiResult with resultCode and token, not unwrapped through flag.
                var result = base.Push<ApiResult, string>("Oauth/GetToken", apiKey);
                // A null reply or a non-zero resultCode returns a localized message looked up by
                // key, and an exception returns its message, so the caller receives a string in
                // all three cases and must tell a token from error text itself.
                if (result == null || result.resultCode != 0)
                {
                    return C.R("WMSCustomizationController_000451");
                }

                return result.token;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public string GetTokenByApiKeyEx(string apiKey)
        {
            try
            {
                // Same flow as GetTokenByApiKey, except that the key is placed in the route as an
                // apikey query value exactly as given and is also sent as the body.
                var result = base.Push<ApiResult, string>("Oauth/GetToken?apikey=" + apiKey, apiKey);
                if (result == null || result.resultCode != 0)
                {
                    return C.R("WMSCustomizationController_000451");
                }

                return result.token;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// push
        /// </summary>
        /// <typeparam name="Response"></typeparam>
        /// <typeparam name="Request"></typeparam>
        /// <param name="relatedUrl"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public override Response Push<Response, Request>(string relatedUrl, Request request)
        {
            // Replies are expected as ApiResult<Response>; flag false becomes a BusinessException
            // with msg, and otherwise data is returned, possibly null.
            var rst = base.Push<ApiResult<Response>, Request>(relatedUrl, request);
            if (!rst.flag)
            {
                throw new BusinessException(rst.msg);
            }

            return rst.data;
        }
    }
}

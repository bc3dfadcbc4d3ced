/*
 * Client for the main TMS WebApi, used by WMS for order cancellation, token lookup, equipment and
 * order searches, and pushing order or shipment changes. Most calls go through the overridden
 * Push, which unwraps an ApiResult<T> and throws BusinessException when flag is false. The token
 * methods instead call base.Push directly with a non-generic ApiResult and read resultCode and
 * token. Several calls attach the session id, either as token in a typed parameter object or as tk
 * in an anonymous body. The paging searches write the server's page information back into the
 * caller's SearchParameters.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using Quantum.FrameWorkCore;
using SCM.Contract;
using SCM.Contract.Configration;
using SCM.Contract.Cloud;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage;
using SCM.Contract.TMS7;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.TMS7.DTO.Api.OrderBatchImport;
using SCM.Contract.WebApi;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.TMS7.DTO;
using System.Net.Http;
using Quantum.FrameWorkCore.BaseClass;
using SCM.WMS7.DTO.Api;
using SCM.TMS7.DTO.Api;
using SCM.Mobile.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api.TMS;
using SCM.TMS7.DTO.Api.MIBENEX;
using SCM.TMS7.DTO.OrderInfo;
using SCM.WMS7.DTO.CustomsDeclaration.AlreLia;
using SCM.TMS7.DTO.Api.Order;
using SCM.TMS7.DTO.Api.Order.TALVIREX;
using SCM.TMS7.DTO.Api.Order.TALBELIO;
namespace SCM.WMS7.Proxy.ThirdParty
{
    public class TMSWebApiServiceClient : ServiceClient
    {
        public TMSWebApiServiceClient()
           : base(QuantumFrameWorkCoreConfig.GetApiUrl("TMS"))
        { }

        /// <summary>
        /// Errors, including business errors raised by Push, come back as the exception message, so
        /// the result string is either the service's reply or an error text.
        /// </summary>
        public string DORVARO_CancelOrder(DORVARO_CancelOrderParameters dto)
        {
            try
            {
                return Push<string, DORVARO_CancelOrderParameters>("Customization/DORVARO_CancelOrder", dto);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public string GetTokenByApiKey(string apiKey)
        {
            try
            {
                // Bypasses the overriding Push, so the flag check does not apply here; success is
                // judged by resultCode being 0.
                var result = base.Push<Quantum.FrameWorkCore.BaseClass.ApiResult, string>("Oauth/GetToken", apiKey);
                // A null result or a non-zero resultCode returns a localized resource text instead
                // of a token, and any exception returns its message, so the string is not always a
                // token.
                if ((null == result) || (result.resultCode != 0))
                    return Quantum.FrameWorkCore.WebUI.C.R("WMSCustomizationController_000451");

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
                // Differs from GetTokenByApiKey only by also putting the api key in the query
                // string as apikey; the key is still sent as the body too.
                var result = base.Push<Quantum.FrameWorkCore.BaseClass.ApiResult, string>("Oauth/GetToken?apikey=" + apiKey, apiKey);
                if ((null == result) || (result.resultCode != 0))
                    return Quantum.FrameWorkCore.WebUI.C.R("WMSCustomizationController_000451");

                return result.token;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public List<TruckMstQueryDTO> SearchEquipment(SearchParameters param)
        {
            var pageResult = this.Push<PageResult<TruckMstQueryDTO>, SearchParameters>("BaseInfo/SearchTruckMst", param);
            // The caller's PageInfo object is replaced by the one the server returned, so paging
            // totals are read from param after the call.
            param.PageInfo = pageResult.Page;
            return pageResult.ListValue;
        }

        public List<EquipmentTypeQueryDTO> SearchEquipmentType(SearchParameters param)
        {
            var pageResult = this.Push<PageResult<EquipmentTypeQueryDTO>, SearchParameters>("BaseInfo/GetEquipmentType", param);
            param.PageInfo = pageResult.Page;
            return pageResult.ListValue;
        }

        public List<OrderInfoQueryDTO> GetOrderListByPage(SearchParameters param)
        {
            // Unlike the BaseInfo searches, the criteria go under search together with the session
            // id as tk, and the response is a PageOf with total and list.
            var result = this.Push<PageOf<OrderInfoQueryDTO>, object>("Order/GetOrderListByPage", new
            {
                search = param,
                tk = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID()
            });
            // Only TotalCount is updated, not the whole PageInfo, and a null result sets it to 0;
            // PageInfo must already exist on param.
            param.PageInfo.TotalCount = result != null ? result.total : 0;
            // Returns null, not an empty list, when the response or its list is null.
            return result?.list?.ToList();
        }

        public override Response Push<Response, Request>(string relatedUrl, Request request)
        {
            var result = base.Push<Quantum.FrameWorkCore.BaseClass.ApiResult<Response>, Request>(relatedUrl, request);
            if (!result.flag)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result.msg);
            }
            return result.data;
        }

        public string GetCustomerID(DORVAROGetCustomerIdParameters param)
        {
            return Push<string, DORVAROGetCustomerIdParameters>("Customization/GetCustomerID", param);
        }

        public Quantum.FrameWorkCore.BaseClass.ApiResult ShippingDataToTms(string exid, List<ShipItem> items)
        {
            // Push unwraps ApiResult<ApiResult>, so the object returned is the inner ApiResult
            // carried in data, not the outer envelope.
            return Push<ApiResult, ShippingDataToTmsParameters>("Customization/UpdateShipmentAndOrderByCOrderNo",
                new ShippingDataToTmsParameters { token = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), EXTERNAL_ORDER_ID = exid, ITEMS = items });
        }

        public string SaveOrderInfo(OrderAndUdfDTO orderInfo)
        {
            return Push<string, object>("Order/SaveOrderInfo", new
            {
                orderInfo = orderInfo,
                tk = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID()
            });
        }
        /// <summary>
        /// 订单编辑
        /// </summary>
        /// <param name="orderInfo"></param>
        /// <returns></returns>
        public string SaveOrderDetailInfo(OrderAndUdfDTO orderInfo)
        {
            return Push<string, object>("Order/UpdateOrderInfo", new
            {
                orderInfo = orderInfo,
                tk = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID()
            });
        }

        public bool UpdateOrderDetailInfo(string orderId, List<UpdateShippingOrderDetailInfoDTO> details)
        {
            // Returns the bool carried in data; a false flag on the envelope throws instead of
            // returning false.
            return Push<bool, object>("Customization/MIBENEX_UpdateShippingOrderDetailInfo", new
            {
                orderId,
                details,
                tk = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID()
            });
        }
    }
}

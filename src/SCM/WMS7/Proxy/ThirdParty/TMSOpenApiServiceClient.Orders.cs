/*
 * Client for the TMS OpenApi service, whose address is the configured TMS URL with the WebApi
 * segment swapped for OpenApi. Every call goes through the overridden Push. It unwraps a
 * ResultOfOpenApi envelope and throws BusinessException with the error message and code when flag
 * is false, so the public methods either return data or throw. Authentication travels in request
 * headers added by FillHeader, not in the body.
 */
using Quantum.Framework.Core.StandardLib.EFEx.DynamicSearch.OpenApiModel;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using SCM.WMS7.Service.WebApiProxy.ThirdParty;
using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace SCM.WMS7.Proxy.ThirdParty
{
    public class TMSOpenApiServiceClient : ServiceClient
    {
        public TMSOpenApiServiceClient()
            : base(QuantumFrameWorkCoreConfig.GetApiUrl("TMS").Replace("SCM.TMS7.WebApi", "SCM.TMS7.OpenApi"))
        {
        }

        public override Response Push<Response, Request>(string relatedUrl, Request request)
        {
            ResultOfOpenApi<Response> result = base.Push<ResultOfOpenApi<Response>, Request>(relatedUrl, request);
            if (!result.flag)
            {
                throw new BusinessException(result.errorMessage, result.errorCode);
            }
            return result.data;
        }

        protected override void FillHeader(HttpClient client)
        {
            base.FillHeader(client);
            // The session id goes in a Token header, and Authorization holds the literal word
            // Token rather than a credential.
            client.DefaultRequestHeaders.Add("Token", Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID());
            client.DefaultRequestHeaders.Add("Authorization", "Token");
        }

        /// <summary>
        /// The string result is discarded, so only a thrown BusinessException signals failure.
        /// </summary>
        public void ShippingPreallocationDetailToTms(Shipment shipment)
        {
            Push<string, Shipment>("v2/ShipmentLineItemSvc/UpdateShipmentPackage", shipment);
        }

        public PageOfOpenApi<OrderInfoQueryResponse> GetOrderList(OpenApiSearchParameter search)
        {
            return Push<PageOfOpenApi<OrderInfoQueryResponse>, OpenApiSearchParameter>("v2/OrderSvc/GetList", search);
        }

        public void UpdateOrderCustomFileds(List<UpdateOrderInfoCustomRequest> updateDatas)
        {
            Push<string, List<UpdateOrderInfoCustomRequest>>("v2/OrderSvc/UpdateExtensionCustomFileds", updateDatas);
        }

        public void UpdateShipmentActualLoading(object updateDatas)
        {
            Push<string, Object>("v2/ShipmentSvc/UpdateShipmentActualLoading", updateDatas);
        }
    }
}

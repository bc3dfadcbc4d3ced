/*
 * Calls the WeChat HTTP API under a base URL. GetAccessToken fetches and caches an access token,
 * and the other two methods use that token to read electronic-waybill accounts and print templates
 * for a delivery id. SetApiBaseUrlUrl must run before the first request because the client is
 * built once, on first use, with the base URL set at that time. Each method points the shared
 * client at its path with CreateHttpClient and then calls Invoke, so those two steps stay
 * together.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using System;
using System.Collections.Generic;
using Quantum.Applications.RemotingProxy;
using SCM.WMS7.DTO.Api.WxVideo;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.ThreeCarrierInterface.Interface
{
    public class WxVideoApi : IWxVideoApi
    {
        private string apiBaseUrl;
        private CacheManagerEx cacheManagerEx;
        private WebApiClient webApiClient;
        private readonly string accessTokenKey = "WxVideoAccessToken";

        public WxVideoApi(CacheManagerEx cacheManagerEx)
        {
            this.cacheManagerEx = cacheManagerEx;
        }

        /// <summary>
        /// 设置接口的地址
        /// </summary>
        /// <param name="apiBaseUrl"></param>
        public void SetApiBaseUrlUrl(string apiBaseUrl)
        {
            this.apiBaseUrl = apiBaseUrl;
        }

        /// <summary>
        /// Built on first use and kept afterwards, so setting a new base URL later doesn't rebuild
        /// it.
        /// </summary>
        private WebApiClient WebApiClient
        {
            get
            {
                if (webApiClient == null)
                {
                    webApiClient = new WebApiClient(this.apiBaseUrl);
                }

                return webApiClient;
            }
        }

        public string GetAccessToken(string appId, string secret)
        {
            // The cache key ties the token to this appId and secret pair.
            var tokenCacheKey = CommonMethod.GenerateUniqueKey(appId, secret, accessTokenKey);
            var existItem = this.cacheManagerEx.Get<string>(tokenCacheKey);
            if (!string.IsNullOrEmpty(existItem)) return existItem;

            WebApiClient.CreateHttpClient($"cgi-bin/token?grant_type=client_credential&appid={appId}&secret={secret}", MethodType.Get);
            var obj = WebApiClient.Invoke<object, WxVideoAccessToken>(null);
            var access_token = obj?.access_token;
            // An empty or missing token isn't cached, so the next call asks again; a good token is
            // kept for 7200 seconds, which is two hours.
            if (!string.IsNullOrEmpty(access_token))
            {
                this.cacheManagerEx.Set<string>(tokenCacheKey, access_token, TimeSpan.FromSeconds(7200));
            }

            return access_token;
        }

        public List<WxVideoAccount> GetAcccount(string accessToken, string deliveryId)
        {
            WebApiClient.CreateHttpClient($"channels/ec/logistics/ewaybill/biz/account/get?access_token={accessToken}", MethodType.Post);
            var resp = WebApiClient.Invoke<object, WxVideoAccountListResponse>(new
            {
                biz_types = deliveryId,
                trans_type = true,
                cnt_in_page = 10
            });

            // Null when no response came back.
            return resp?.account_list;
        }

        public List<WxVideoPrintTotalTemplate> GetTemplate(string accessToken, string deliveryId)
        {
            WebApiClient.CreateHttpClient($"channels/ec/logistics/ewaybill/biz/template/get?access_token={accessToken}", MethodType.Post);
            var resp = WebApiClient.Invoke<object, WxVideoPrintTemplateListResponse>(new
            {
                biz_type = deliveryId
            });
            return resp?.total_template;
        }
    }
}

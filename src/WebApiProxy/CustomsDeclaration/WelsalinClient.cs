/*
 * Calls an apportion-management service whose address is built from a base URL the caller
 * supplies; each instance keeps that address for its search and delete calls. Search reports
 * paging back through the caller's parameters. The two calls fail differently: search yields null,
 * delete throws.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.CustomsDeclaration.Sony;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.ApiClientEx;
using System.Collections.Generic;


namespace SCM.WMS7.Service.WebApiProxy.CustomsDeclaration
{

    public class WelsalinClient
    {
        private string cusConfigrationUrl;
        private WelsalinClient(string url)
        {
            // For a base x, the address becomes x followed by /SCM.Customization/ and the second
            // fixed segment; a trailing slash on x is not trimmed.
            cusConfigrationUrl = string.Concat(url, "/", "SCM.Customization", "/", "SONY.WebUI");
            LogEx.LogInfo("外挂地址：" + cusConfigrationUrl); 

        }

        /// <summary>
        /// Unlike the Lorrovex client, a new instance is created on every call because the base URL
        /// varies.
        /// </summary>
        public static WelsalinClient GetInstance(string url)
        {
            return new WelsalinClient(url);
        }
        public List<ApportionManagementQueryDTO> SearchApportionManagement(SearchParameters searchParameters)
        {
            var result = ApiClient.Post<PageResult<ApportionManagementQueryDTO>, Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters>(cusConfigrationUrl, "ApportionManagement/Search", searchParameters, "",true,null, true);
            if (result.Success)
            {
                // Overwrites the caller's PageInfo with the server's page data, so the caller
                // reads totals from the object it passed in.
                searchParameters.PageInfo = result.v.Page;
                return result.v.ListValue;
            }
            return null;
        }

        public List<WMS7.DTO.Other.SyncResult> DeleteApportionManagement(List<string> ids)
        {
            var result = ApiClient.Post<List<WMS7.DTO.Other.SyncResult>, List<string>>(cusConfigrationUrl, "ApportionManagement/Delete", ids, "",true,null,true);
            if (result.Success)
            {
                return result.v;
            }
            throw new BusinessException(result.msg);
        }

    }
}

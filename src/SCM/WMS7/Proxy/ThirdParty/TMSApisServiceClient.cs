/*
 * Client for a TMS service whose base address is the configured TMS URL with "SCM.TMS7.WebApi"
 * replaced by "SCM.TMS7.Apis", so ".../SCM.TMS7.WebApi" becomes ".../SCM.TMS7.Apis". The
 * overridden Push asks the base ServiceClient for an ApiResult wrapper and unwraps it, turning
 * flag = false into a BusinessException. JalvaviaSealSearch sends the user session id together
 * with the search parameters and returns an empty page on any failure.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels.ApiRequest;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Api.TMS;
using System;

namespace SCM.WMS7.Proxy.ThirdParty
{
    /// <summary>
    /// TMSApi
    /// </summary>
    public class TMSApisServiceClient : ServiceClient
    {
        /// <summary>
        /// ctor 构造方法
        /// </summary>
        public TMSApisServiceClient() : base(QuantumFrameWorkCoreConfig.GetApiUrl("TMS").Replace("SCM.TMS7.WebApi", "SCM.TMS7.Apis"))
        { }

        /// <summary>
        /// 微认证封条查询
        /// </summary>
        /// <returns></returns>
        public PageResult<JalvaviaSealApiQueryDTO> JalvaviaSealSearch(SearchParameters param)
        {
            try
            {
                // Any exception is logged without its details and then swallowed, so callers get
                // an empty PageResult and cannot tell a failure apart from a search with no
                // matches.
                return this.PushResult<PageResult<JalvaviaSealApiQueryDTO>, object>("api/Jalvavia/JalvaviaSealSearch", new Args<SearchParameters>(UserContext.GetUserSessionID(), param));
            }
            catch (Exception)
            {
                LogEx.LogInfo("JalvaviaSealSearch,查询出错");
            }
            return new PageResult<JalvaviaSealApiQueryDTO>();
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
            // Failure is signalled by the wrapper's flag, not by the HTTP status, and the error
            // text comes from msg; on success data is returned as is, possibly null.
            var rst = base.Push<Quantum.FrameWorkCore.BaseClass.ApiResult<Response>, Request>(relatedUrl, request);
            if (!rst.flag)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(rst.msg);
            }

            return rst.data;
        }
    }
}

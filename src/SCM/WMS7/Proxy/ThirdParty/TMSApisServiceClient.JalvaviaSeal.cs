/*
 * Client for the TMS Apis service that searches and updates seal records, sending the session id
 * as the tk field of each anonymous body. The base address is the configured TMS URL with the
 * WebApi segment replaced by Apis. Two response envelopes are handled. PushResult unwraps a
 * Result, where a non-empty msg means failure, and the overridden Push unwraps an ApiResult, where
 * flag marks success. Both throw BusinessException on failure, and the public methods catch it.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using Quantum.FrameWorkCore;
using SCM.Contract;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.TMS;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.CommonModels.ApiRequest;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Proxy.ThirdParty
{
    public class TMSApisServiceClient : ServiceClient
    {
        public TMSApisServiceClient()
           : base(QuantumFrameWorkCoreConfig.GetApiUrl("TMS").Replace("SCM.TMS7.WebApi", "SCM.TMS7.Apis"))
        { }

        /// <summary>
        /// Any failure, including a business error raised by PushResult, is logged without details
        /// and becomes an empty page, so callers see no rows instead of an exception.
        /// </summary>
        public PageResult<JalvaviaSealApiQueryDTO> JalvaviaSealSearch(SearchParameters param)
        {
            try
            {
                return PushResult<PageResult<JalvaviaSealApiQueryDTO>, object>("api/Jalvavia/JalvaviaSealSearch", new
                {
                    tk = UserContext.GetUserSessionID(),
                    param = param
                });
            }
            catch (Exception ex)
            {
                LogEx.LogInfo("JalvaviaSealSearch,查询出错");
            }
            return new PageResult<JalvaviaSealApiQueryDTO>();
        }

        public string UpdateJalvaviaSeal(List<JalvaviaSealApiQueryDTO> param)
        {
            try
            {
                // Returns the server's string on success; on any exception the exception message
                // is returned in its place, in the same string.
                return Push<string, object>("api/Jalvavia/UpdateJalvaviaSeal", new { tk = UserContext.GetUserSessionID(), param = param });
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public Response PushResult<Response, Request>(string relatedUrl, Request request)
        {
            // A null or empty msg counts as success, and v is returned even if it is null.
            var result = base.Push<Result<Response>, Request>(relatedUrl, request);
            if (!String.IsNullOrEmpty(result.msg))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(result.msg);
            }
            return result.v;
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
    }
}

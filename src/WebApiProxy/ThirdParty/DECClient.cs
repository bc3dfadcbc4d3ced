/*
 * Sends warehouse device tasks to a separately configured dispatch API and unwraps its result
 * envelope. The constructor resolves the base URL from configuration and fails at once if it is
 * absent; SetBaseUrl may replace it later. PostTask validates the tasks, wraps them in a DECArgs
 * envelope, and picks an endpoint. Post turns transport errors, null replies and non-success codes
 * into exceptions.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api.DeviceTask;
using SCM.WMS7.Proxy;

using System;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service.WebApiProxy.ThirdParty
{
    public class DECClient
    {
        private string baseUrl;
        private readonly WHConfigQueryDTO whModel;

        public DECClient(WHConfigQueryDTO whModel)
        {
            // Tries the key in two casings before giving up, so either spelling in configuration
            // is accepted.
            baseUrl = QuantumFrameWorkCoreConfig.GetApiUrl("SCM.DEC");
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = QuantumFrameWorkCoreConfig.GetApiUrl("SCM.Dec");
            }
            if (string.IsNullOrEmpty(baseUrl))
            {
                throw new Exception("请检查QuantumConfig中是否配置SCM.Dec");
            }
            this.whModel = whModel;
        }
        /// <summary>
        /// Null or empty input is ignored, and the configured URL stays in place.
        /// </summary>
        public void SetBaseUrl(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                baseUrl = url;
            }
        }

        public void PostTask(List<TaskGroupEquiment> request)
        {
            if (request == null || request.Count < 1)
            {
                throw new Exception("要下发WCS的内容不能为空!");
            }

            // Only the first item's Equipment is checked, and it alone decides the endpoint below.
            if (request.First().Equipment == null)
            {
                throw new Exception("要下发WCS的设备信息不能为空!");
            }

            // TTID is null when no user is logged in, and Whs stays null when there is no
            // warehouse model.
            DECArgs<List<TaskGroupEquiment>> args = new DECArgs<List<TaskGroupEquiment>>
            {
                TTID = UserContext.GetLoginUser()?.TTID,
                Data = request
            };
            if (whModel != null)
            {
                args.Whs = whModel.WH_GID;
            }
            // If either response field is non-empty, the WES endpoint is used; if both are empty,
            // the task goes to the feedback endpoint and Interface names the call.
            bool isAgv = !string.IsNullOrEmpty(request.First().Equipment.EQUIPMENT_RESPONSE_IDFIY) || !string.IsNullOrEmpty(request.First().Equipment.EQUIPMENT_RESPONSE_VALUE);

            string actionName = "WES/SendTask2Wcs";
            if (!isAgv)
            {
                actionName = "Outbound/HttpFeedback";
                args.Interface = "FeedbackTask2WCS";
            }
            // The returned data is discarded, so failure shows only through exceptions thrown by
            // Post.
            Post<string, DECArgs<List<TaskGroupEquiment>>>(actionName, args);
        }

        public Response Post<Response, Request>(string methodName, Request request) where Request : class
        {
            ApiResult<Response> result = null;
            try
            {
                LogEx.LogInfo($"地址：{baseUrl + methodName}");
                result = ApiClient.Post2<ApiResult<Response>, Request>(baseUrl, methodName, request);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format(WebUI.C.R("Setting_000734"), methodName, ex.Message));
            }
            if (result == null)
            {
                string errString = string.Format(WebUI.C.R("Setting_000733"), methodName);
                throw new Exception(errString);
            }
            // Any code other than the success ordinal counts as failure, and the server message
            // goes into the exception.
            if (result.resultCode != ResultCode.success.Ordinal())
            {
                string errString = string.Format(WebUI.C.R("Setting_000734"), methodName, result.msg);
                throw new Exception(errString);
            }

            return result.data;
        }

        public class DECArgs<T>
        {
            public string Whs { get; set; }
            public string TTID { get; set; }
            public string Interface { get; set; }
            public string ExArg1 { get; set; }
            public T Data { get; set; }
            public string SqlWhere { get; set; }
        }
    }
}

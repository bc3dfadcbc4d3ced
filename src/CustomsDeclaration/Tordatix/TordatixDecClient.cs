/*
 * Client for a customs declaration web API. The constructor reads the base URL from configuration
 * under "SCM.DEC", falls back to "SCM.Dec", and throws if neither is set. It also reads a stored
 * API key. Post sends a request, unwraps the CustomerApiResult envelope and turns transport
 * errors, null results and non-zero codes into exceptions.
 */
using System;
using Quantum.Framework.Core.StandardLib;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration.Tordatix
{
    /// <summary>
    /// 新版报关系统对接客户端代理
    /// </summary>
    public class TordatixDecClient
    {
        private string baseUrl;
        private string apiKey;

        public TordatixDecClient()
        {
            baseUrl = QuantumFrameWorkCoreConfig.GetApiUrl("SCM.DEC");
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = QuantumFrameWorkCoreConfig.GetApiUrl("SCM.Dec");
            }
            if (string.IsNullOrEmpty(baseUrl))
            {
                throw new Exception("请检查QuantumConfig中是否配置SCM.Dec");
            }
            // The key is read once, when the client is built.
            apiKey = StandardToolFactory.ToolInstanst["APIKEY"];
        }

        /// <summary>
        /// 通过POST字符串方式,请求一个Json，返回一个对象
        /// </summary>
        /// <typeparam name="Response">返回对象类型泛型</typeparam>
        /// <param name="methodName">方法名</param>
        /// <param name="request">入参实体</param>
        public Response Post<Response, Request>(string methodName, Request request, string apiKeyStrng = null)
            where Request : class
        {
            CustomerApiResult<Response> ret = null;
            string key = apiKey;
            if (!string.IsNullOrEmpty(apiKeyStrng))
            {
                // A passed key replaces the stored key for this call only.
                key = apiKeyStrng;
            }
            try
            {
                // The key is appended directly to the method name to form the request path. For
                // example, method "x/" and key "k" give "x/k".
                ret = SCM.WMS7.Proxy.ApiClient.Post2<CustomerApiResult<Response>, Request>(baseUrl, methodName + key, request, null, false, false);
            }
            catch (Exception ex)
            {
                // Any failure from the call is rethrown as a plain Exception carrying the method
                // name and the original message, without the original exception attached as inner.
                throw new Exception(String.Format(C.R("Setting_000734"), methodName, ex.Message));
            }
            if (ret == null)
            {
                throw new Exception(String.Format(C.R("Setting_000733"), methodName));
            }
            else
            {
                // Only a codeString of exactly "0" counts as success. Any other value, including
                // null, throws with msgString.
                if (ret.codeString != "0")
                {
                    throw new Exception(String.Format(C.R("Setting_000734"), methodName, ret.msgString));
                }
                return ret.DataObject;
            }
        }
    }

    /// <summary>
    /// Response envelope that Post deserializes: a status code string, the payload and a message.
    /// </summary>
    public class CustomerApiResult<T>
    {
        public string codeString { get; set; }

        public T DataObject { get; set; }

        public string msgString { get; set; }
    }
}

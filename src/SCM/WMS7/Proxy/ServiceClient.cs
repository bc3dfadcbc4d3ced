/*
 * Wraps ApiClient.NExecute for one base URL and keeps per-instance settings that Push passes on
 * each call: HTTP method, timeout, logging and trailing-slash handling. Push sends the request
 * object as the raw JSON body, with no api/ prefix and no envelope, and returns the reply
 * deserialized as Response.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Log;
using System;

namespace SCM.WMS7.Proxy
{ 
  
    /// <summary> Service服务客户端 </summary>
    public class ServiceClient : ApiClient
    {
        private readonly string baseUrl;
        private int timeOutMinutes;
        private ApiClientEx.MethodType method;
        /// <summary> 判断是否打印日志 </summary>
        private bool printLog;

        /// <summary> 是否不处理基础URL以/结尾 </summary>
        private bool isNotProcessBaseUrlEnds;

        /// <summary> 请求方式 </summary>
        public ApiClientEx.MethodType Method
        {
            get
            {
                return method;
            }
            set
            {
                method = value;
            }
        }

        /// <summary>
        /// 设置打印日志
        /// </summary>
        public void PrintLog()
        {
            printLog = true;
        }

        public ServiceClient(string baseUrl)
        {
            this.baseUrl = baseUrl;
            // Defaults are 10 minutes and POST; the static ApiClient.TimeoutSecond still overrides
            // the timeout when positive.
            timeOutMinutes = 10;
            method = ApiClientEx.MethodType.Post;
        }

        /// <summary>
        /// 设置超时时间
        /// </summary>
        /// <param name="timeOutMinutes"></param>
        public void SetTimeoutMinutes(int timeOutMinutes)
        {
            // Zero or negative values are ignored, and the previous timeout stays.
            if (timeOutMinutes <= 0)
            {
                return;
            }
            this.timeOutMinutes = timeOutMinutes;
        }

        /// <summary>
        /// 设置是否不处理基础URL以/结尾
        /// </summary>
        /// <param name="isNotProcessBaseUrlEnds"></param>
        public void SetIsNotProcessBaseUrlEnds(bool isNotProcessBaseUrlEnds)
        {
            this.isNotProcessBaseUrlEnds = isNotProcessBaseUrlEnds;
        }

        /// <summary>
        /// 请求service接口
        /// </summary>
        /// <typeparam name="Response">返回实体</typeparam>
        /// <typeparam name="Request">请求实体</typeparam>
        /// <param name="relatedUrl">请求接口路径</param>
        /// <param name="request">请求实体数据</param>
        /// <returns></returns>
        public virtual Response Push<Response, Request>(string relatedUrl, Request request)
        {
            try
            {
                // Passing FillHeader lets a subclass add headers to each request's new client.
                var result = ApiClient.NExecute<Response>(baseUrl, relatedUrl, null, method, request, false, false, timeOutMinutes, null, printLog, false, FillHeader, isNotProcessBaseUrlEnds);
                // A non-success result, such as a non-OK 2xx status, is still parsed from the raw
                // body as Response, so a non-JSON body throws here and reaches the catch.
                if (!result.Success)
                {
                    //接口返回业务错误，直接返回

                    return JsonEx.JsonConvert.DeserializeObject<Response>(result.msg);
                }
                else
                {
                    //接口调用成功，直接返回解析后的结果
                    return result.v;
                }
            }
            catch (Exception exp)
            {
                //接口调用失败
                LogEx.LogInfo("请求接口失败: " + exp.Message);
                throw exp;
            }
        }
    }
}

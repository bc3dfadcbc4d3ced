/*
 * Sends HTTP requests to other services and turns their replies into typed results. Get, Post,
 * Post2 and the AMS calls build a request, usually an envelope holding the session token, the
 * payload and a transaction id. Most of them pass it to NExecute, which gets a fresh HttpClient
 * from CreateHttpClient and sends through ExecuteRequestInternal. ExecuteRequestInternal builds
 * the relative URL, appends the configured APITOKEN, sends synchronously and disposes the client,
 * so a client serves one request. NExecute then reads the status and JSON body to set msg, c, v
 * and Success on the result. The static TimeoutSecond, when positive, overrides the per-call
 * timeout of every client CreateHttpClient builds.
 */
using Newtonsoft.Json.Linq;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Proxy.ThirdParty;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using HttpClient = System.Net.Http.HttpClient;

namespace SCM.WMS7.Proxy
{
    public class ApiClient
    {
        /// <summary>
        /// Prepended to the method name when useEndpointPreffix is true. Because it ends with '/',
        /// the separator slot in ExecuteRequestInternal's URL format is always empty.
        /// </summary>
        private const string EndpointPreffix = "api/";

        /// <summary> 超时时间 </summary>
        internal static int TimeoutSecond { get; set; }


        /// <summary>
        /// Does nothing here. ServiceClient passes it as the fillHeader callback, so a subclass
        /// that overrides it can add headers to each new HttpClient before the request is sent.
        /// </summary>
        protected virtual void FillHeader(HttpClient client)
        {
        }

        #region 用于调用Quantum服务端

        /// <summary>
        /// Get请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="E"></typeparam>
        /// <param name="apiUrl"></param>
        /// <param name="methodName"></param>
        /// <param name="postData"></param>
        /// <param name="isApis"></param>
        /// <param name="whModel"></param>
        /// <returns></returns>
        private static ApiClientEx.Result<T> Get<T, E>(string apiUrl, string methodName, object postData = null, bool isApis = true, WHConfigQueryDTO whModel = null)
        {
            // The envelope is wrapped into query, so it is appended after '?' in the URL using the
            // query's string form; a GET sends no body.
            ApiClientEx.CoreQuery query = new ApiClientEx.CoreQuery();
            ApiClientEx.Args<E> args = new ApiClientEx.Args<E>();
            args.tk = UserContext.GetUserSessionID();
            // A payload of another type throws InvalidCastException; null passes only when E is a
            // reference or nullable type.
            args.v = (E)postData;
            args.transactionId = LogEx.GetTransactionId();
            #region whtid设值
            // When a warehouse config is given, both the full model and its WH_GID travel in the
            // envelope; otherwise neither field is set.
            if (whModel != null)
            {
                args.whModel = whModel;
                args.whgid = whModel.WH_GID;
            }
            #endregion
            // rid is filled only if still empty, so it defaults to the same transaction id as
            // transactionId.
            if (string.IsNullOrEmpty(args.rid))
            {
                args.rid = LogEx.GetTransactionId();
            }
            query.ParmsObj = new ParmsWrapper<ApiClientEx.Args<E>>(args);


            // Fixed options: endpoint prefix on, 10-minute timeout, no logging, no resultCode
            // check, no caller client and no header callback.
            return NExecute<T>(apiUrl, methodName, query, ApiClientEx.MethodType.Get, query, true, isApis, 10, null, false, false, null, false);
        }

        /// <summary>
        /// Post请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="E"></typeparam>
        /// <param name="apiUrl"></param>
        /// <param name="methodName"></param>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <param name="isApis"></param>
        /// <param name="whModel"></param>
        /// <param name="isLog"></param>
        /// <param name="isGetResultCode"></param>
        /// <returns></returns>
        public static ApiClientEx.Result<T> Post<T, E>(string apiUrl, string methodName, object postData = null, string token = "", bool isApis = true, WHConfigQueryDTO whModel = null, bool isLog = false, bool isGetResultCode = false)
        {
            ApiClientEx.CoreQuery query = new ApiClientEx.CoreQuery();
            ApiClientEx.Args<E> args = new ApiClientEx.Args<E>();
            // An explicit token wins; a null or empty one falls back to the current session id.
            args.tk = string.IsNullOrEmpty(token) ? UserContext.GetUserSessionID() : token;
            args.v = (E)postData;
            args.transactionId = LogEx.GetTransactionId();
            #region whtid设值
            if (whModel != null)
            {
                args.whModel = whModel;
                args.whgid = whModel.WH_GID;
            }
            #endregion
            if (string.IsNullOrEmpty(args.rid))
            {
                args.rid = LogEx.GetTransactionId();
            }
            // The envelope travels twice: in the query string through query, and as the JSON body
            // because args is passed as postData.
            query.ParmsObj = new ParmsWrapper<ApiClientEx.Args<E>>(args);

            // isGetResultCode makes NExecute also treat a nonzero resultCode in the reply body as
            // failure.
            return NExecute<T>(apiUrl, methodName, query, ApiClientEx.MethodType.Post, args, true, isApis, 10, null, isLog, isGetResultCode, null, false);
        }


        /// <summary>
        /// Posts postData as raw JSON with no envelope and no endpoint prefix, and deserializes the
        /// whole reply as Respone. Any status other than 200 throws inside ExecuteRequestInternal
        /// because checkStatusCode is set, unlike NExecute.
        /// </summary>
        public static Respone Post2<Respone, Request>(string apiUrl, string methodName, Request postData = null, Dictionary<string, string> head = null, bool isApis = false,bool isLog=false) where Request:class
        {
            if (string.IsNullOrEmpty(apiUrl))
                throw new Exception("Api URL 不能为空");

            if (string.IsNullOrEmpty(methodName))
                throw new Exception("Api方法名不能为空");



            LogEx.LogInfo($"数据执行提交信息，{Newtonsoft.Json.JsonConvert.SerializeObject(postData)}");

            // Uses the default 10-minute timeout, and a trailing '/' is added to apiUrl; entries
            // from head are then added to this client only.
            HttpClient client = CreateHttpClient(apiUrl);

            if (head != null)
            {
                foreach (var item in head)
                {
                    client.DefaultRequestHeaders.Add(item.Key, item.Value);
                }
            }

            HttpResponseMessage response = null;
            var timer = Stopwatch.StartNew();

            try
            {
                string url = string.Empty;


               // url and response are filled through ref. The callback reads the body as a string,
               // and ExecuteRequestInternal blocks until that read completes.
               var responseText= ApiClient.ExecuteRequestInternal<string>(false, methodName, null, ApiClientEx.MethodType.Post, postData, client, ref response, ref url,
                     requestCallback: null,
                     responseCallback: (res) => response.Content.ReadAsStringAsync(),
                     checkStatusCode: true);

                // A trimmed reply that starts and ends with matching braces or brackets and parses
                // is deserialized. Anything else, such as plain text or an empty body, becomes an
                // exception that the catch logs and rethrows.
                if (JsonHelper.IsValidJson(responseText))
                {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<Respone>(responseText);                  
                }
                else
                {
                    throw new Exception("返回内容不是有效的Json格式");                   
                }
            }
            catch (Exception ex)
            {
                LogEx.LogInfo($"异常信息Message，{ex.Message}");
                LogEx.LogInfo($"异常信息StackTrace，{ex.StackTrace}");
                LogEx.LogInfo($"异常信息InnerException，{ex.InnerException}");
                // throw; keeps the original stack trace for the caller.
                throw;
            }
            finally
            {
                timer.Stop();  // 停止计时
            }
        }



        //添加方法UC给登入调用
        public static ApiClientEx.Result<T> AmsGetTokenPost<T, E>(string apiUrl, string methodName, object postData = null, string token = "")
        {
            // Sends the envelope only as the POST body: no query string, no transactionId and no
            // warehouse fields. A given token replaces the session id.
            ApiClientEx.Args<E> args = new ApiClientEx.Args<E>();
            args.tk = string.IsNullOrEmpty(token) ? UserContext.GetUserSessionID() : token;
            args.v = (E)postData;
            if (string.IsNullOrEmpty(args.rid))
            {
                args.rid = LogEx.GetTransactionId();
            }
            return ApiClient.NExecute<T>(apiUrl, methodName, null, ApiClientEx.MethodType.Post, args, true, true, 10, null, false, false, null, false);
        }

        /// <summary>
        /// 40版本请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="E"></typeparam>
        /// <param name="apiUrl"></param>
        /// <param name="methodName"></param>
        /// <param name="ssid"></param>
        /// <param name="postData"></param>
        /// <param name="isLog"></param>
        /// <returns></returns>
        public static ApiClientEx.Result<T> AmsPost<T, E>(string apiUrl, string methodName, string ssid, object postData = null, bool isLog = false)
        {
            ApiClientEx.Args<E> args = new ApiClientEx.Args<E>();
            // The AMS token comes from the cache entry for this ssid and is fetched only on a
            // miss.
            args.tk = GetAmsToken(ssid);
            args.lg = UserContext.GetLoginUser().LANG;
            args.v = (E)postData;
            // ct is always 'WMS' for these calls, and lg follows the logged-in user's language.
            args.ct = "WMS";
            if (string.IsNullOrEmpty(args.rid))
            {
                args.rid = LogEx.GetTransactionId();
            }
            ApiClientEx.Result<T> result = ApiClient.NExecute<T>(apiUrl, methodName, null, ApiClientEx.MethodType.Post, args, true, true, 10, null, isLog, false, null, false);

            // A failed result whose envelope c is 505 (HttpVersionNotSupported) is answered by
            // rebuilding the envelope with a freshly fetched token. It is sent once more without
            // logging, and that second result is returned as is.
            if (!result.Success && result.c == System.Net.HttpStatusCode.HttpVersionNotSupported)
            {
                args = new ApiClientEx.Args<E>();
                args.tk = GetAmsToken(ssid, true);
                args.lg = UserContext.GetLoginUser().LANG;
                args.v = (E)postData;
                args.ct = "WMS";
                if (string.IsNullOrEmpty(args.rid))
                {
                    args.rid = LogEx.GetTransactionId();
                }
                return ApiClient.NExecute<T>(apiUrl, methodName, null, ApiClientEx.MethodType.Post, args, true, true, 10, null, false, false, null, false);
            }

            return result;
        }

        /// <summary>
        /// 获取Ams的token
        /// </summary>
        /// <param name="ssid"></param>
        /// <returns></returns>
        private static string GetAmsToken(string ssid, bool isrepeat = false)
        {
            // A missing ssid throws before the cache is touched.
            if (string.IsNullOrEmpty(ssid))
            {
                throw new Exception("获取AMStoken错误,传入SSID为空");
            }

            string ssidAmsTokenKey = ssid + "AMS_TOKEN";
            ICache cache = CacheManager.GetCache();
            string amsToken = cache.Get<string>(ssidAmsTokenKey);
            // The non-short-circuit | evaluates both sides. A refresh happens when the cached
            // value is empty or isrepeat forces it.
            if (string.IsNullOrEmpty(amsToken) | isrepeat)
            {
                // A null reply throws. Otherwise the new token overwrites the cache entry for two
                // hours, so later calls with the same ssid reuse it.
                AMSTokentDTO tokenEntity = SCMAMSClinet.GetInstance().GetTokenBySsid(ssid);
                if (tokenEntity == null)
                {
                    throw new Exception("获取AMStoken错误");
                }

                amsToken = tokenEntity.Token;
                cache.Set<string>(ssidAmsTokenKey, amsToken, DateTime.Now.AddHours(2));
            }

            return amsToken;
        }

        #endregion

        #region 用于调用实施自己的接口

        /// <summary>
        /// 新的方式
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="methodName"></param>
        /// <param name="query"></param>
        /// <param name="timeoutMinutes"></param>
        /// <returns></returns>
        public static ApiClientEx.Result<T> NExecute<T>(string apiUrl, string methodName, ApiClientEx.CoreQuery query = null, ApiClientEx.MethodType method = ApiClientEx.MethodType.Get,
               object postData = null, bool useEndpointPreffix = true, bool isApis = true, int timeoutMinutes = 10, HttpClient client = null, bool isLog = false, bool isGetResultCode = false,
               Action<HttpClient> fillHeader = null, bool isNotProcessBaseUrlEnds = false)
        {
            // result.msg holds the raw body, c the status, v the parsed value and Success the
            // outcome. With isApis, the body is itself a Result<T> envelope and replaces this
            // object.
            ApiClientEx.Result<T> result = new ApiClientEx.Result<T>();
            // A caller-supplied client is used as is, so fillHeader and the timeout are ignored;
            // like a created client, it is disposed by ExecuteRequestInternal.
            if (client == null)
            {
                client = CreateHttpClient(apiUrl, timeoutMinutes, fillHeader, isNotProcessBaseUrlEnds);
            }

            HttpResponseMessage response = null;
            string url = string.Empty;
            var timer = Stopwatch.StartNew();
            try
            {
                result.msg = ExecuteRequestInternal<string>(useEndpointPreffix, methodName, query, method, postData, client, ref response, ref url,
                    requestCallback: null,
                    responseCallback: (res) => response.Content.ReadAsStringAsync());
                // Logging happens only after the call returns, so a request that throws inside
                // ExecuteRequestInternal is not logged here.
                if (isLog)
                {
                    LogEx.LogInfo(string.Format("Api提交地址{0},方法：{1}", apiUrl, methodName));

                    LogEx.LogInfo(string.Format("Api提交参数{0}", Newtonsoft.Json.JsonConvert.SerializeObject(postData)));

                    LogEx.LogInfo(string.Format("Api返回信息{0}", result.msg));
                }


                // Overwritten below when isApis deserializes a whole envelope; the envelope's own
                // c then decides Success.
                result.c = response.StatusCode;



                if (response.IsSuccessStatusCode)
                {

                    if (JsonHelper.IsValidJson(result.msg))
                    {

                        var obj_resultCode = 0;
                        if (isApis)
                        {
                            // resultCode is read from the raw JSON before the envelope replaces
                            // result. It is cast to int, so a non-numeric value throws and ends in
                            // the catch.
                            if (isGetResultCode && Newtonsoft.Json.Linq.JObject.Parse(result.msg).TryGetValue("resultCode", out var resultCodeJToken))
                            {
                                obj_resultCode = (int)resultCodeJToken;
                            }

                            // The envelope replaces result wholesale, so msg and c are whatever
                            // the body contains, not the raw text or the HTTP status.
                            result = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiClientEx.Result<T>>(result.msg);
                        }
                        else
                        {
                            // Without the envelope, the whole body is parsed as T and result.c
                            // stays the HTTP status.
                            T obj = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(result.msg);
                            result.v = obj;
                        }

                        result.Success = true;


                        // Worked cases: an envelope with c 200 succeeds, but the same envelope
                        // with isGetResultCode and resultCode 3 fails. With isApis false and HTTP
                        // 201, c is Created, so Success becomes false although the call went
                        // through.
                        if ((((int)result.c == 0 || result.c == System.Net.HttpStatusCode.OK)) && obj_resultCode == 0)
                        {
                            result.Success = true;
                        }
                        else
                        {
                            result.Success = false;
                        }

                    }
                    else
                    {
                        // A non-JSON 2xx reply does not throw; the caller sees Success false and
                        // this Exception.
                        result.Exception = new Exception("返回内容不是有效的Json格式");
                        result.Success = false;
                    }

                }
                else
                {
                    // On a non-success status, the body is read as a MsgException. If it yields an
                    // object, its message is thrown. A non-JSON body makes the deserialization
                    // itself throw, and both cases reach the catch. A null object returns result
                    // without Success being set here.
                    ApiClientEx.MsgException exception = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiClientEx.MsgException>(result.msg);
                    if (exception != null)
                    {
                        throw new Exception(exception.ExceptionMessage);
                    }


                }
            }
            catch (Exception ex)
            {
                // Any exception thrown in the try, including timeouts, leaves NExecute as a new
                // Exception whose message gets the source URL appended. The original exception
                // object is not attached.
                LogEx.LogError(result.msg);
                result.Exception = ex;
                result.Success = false;
                throw new Exception(ex.Message + "异常来自:" + apiUrl);
            }
            finally
            {
                timer.Stop();  // 停止计时
            }

            return result;
        }

        public static T ExecuteRequestInternal<T>(bool useEndpointPreffix, string methodName, ApiClientEx.CoreQuery query, ApiClientEx.MethodType method,
            object postData, HttpClient client, ref HttpResponseMessage response, ref string url, Func<ApiClientEx.MethodType, object, HttpClient, string, HttpResponseMessage> requestCallback = null, Func<HttpResponseMessage, Task<T>> responseCallback = null, bool checkStatusCode = false)
        {
            // Example: useEndpointPreffix true, methodName 'Stock/Query' and a null query give
            // 'api/Stock/Query'; with the prefix off it is 'Stock/Query'. The path is relative and
            // resolves against BaseAddress, which ends in '/' unless isNotProcessBaseUrlEnds was
            // set.
            url = string.Format("{0}{1}{2}{3}",
                 useEndpointPreffix ? EndpointPreffix : string.Empty,
                 string.IsNullOrEmpty(EndpointPreffix) || EndpointPreffix.EndsWith("/") || methodName.StartsWith("/") ? string.Empty : "/",
                 methodName,
                 query != null ? "?" + query?.ToString() : ""
            );

            //获取请求token
            url = AttachToken(url);

            // Tells the server whether to skip its response envelope; the value is 'True' only
            // when a query with IgnoreEnvelope is given.
            client.DefaultRequestHeaders.Add("IgnoreEnvelope", (query != null && query.IgnoreEnvelope).ToString());

            // The body is built for every method, but only POST sends it. PUT serializes postData
            // again through PutAsJsonAsync, and GET and DELETE send none.
            HttpContent content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(postData), Encoding.UTF8, "application/json");

            // The client is disposed when this block ends, so a client passed in cannot be reused
            // after one request. The body is read afterwards, which relies on these calls
            // buffering the content by default.
            using (client)
            {
                if (requestCallback != null)
                {
                    response = requestCallback(method, postData, client, url);
                }
                else
                {
                    switch (method)
                    {
                        case ApiClientEx.MethodType.Get:
                            // Result blocks the calling thread until the response arrives or the
                            // client timeout fires.
                            response = client.GetAsync(url).Result;
                            break;

                        case ApiClientEx.MethodType.Post:
                            response = client.PostAsync(url, content).Result;
                            // Only POST checks the status here, and only when asked; a non-200
                            // reply then throws before responseCallback runs.
                            if (checkStatusCode && response.StatusCode != System.Net.HttpStatusCode.OK)
                            {
                                throw new Exception($"返回StatusCode:{response.StatusCode}");
                            }
                            break;

                        case ApiClientEx.MethodType.Delete:
                            response = client.DeleteAsync(url).Result;
                            break;

                        case ApiClientEx.MethodType.Put:
                            response = client.PutAsJsonAsync<object>(url, postData).Result;
                            break;
                    }
                }
            }

            // responseCallback is required, and the body read is also awaited synchronously.
            return responseCallback(response).Result;
        }

        /// <summary>
        /// 为Api加上访问秘钥
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private static string AttachToken(string url)
        {
            // When the APITOKEN app setting is non-empty, it is URL-encoded and added as a query
            // parameter, after '&' if the URL already has '?'. Example: 'api/X?a=1' becomes
            // 'api/X?a=1&APITOKEN=...'.
            string APITOKEN = StandardToolFactory.ToolInstanst.GetAppSetting("APITOKEN");

            if (!string.IsNullOrEmpty(APITOKEN))
            {
                url = url + (url.Contains("?") ? "&" : "?") + "APITOKEN=" + System.Web.HttpUtility.UrlEncode(APITOKEN);
            }

            return url;
        }

        private static HttpClient CreateHttpClient(string apiUrl, int timeoutMinutes = 10, Action<HttpClient> fillHeader = null, bool isNotProcessBaseUrlEnds = false)
        {
            // An empty apiUrl throws a BusinessException.
            if (string.IsNullOrEmpty(apiUrl)) throw new BusinessException("传入apiUrl为空");

            if (!apiUrl.EndsWith("/") && isNotProcessBaseUrlEnds == false)
            {
                apiUrl += "/";
            }

            HttpClient client = new HttpClient()
            {
                BaseAddress = new System.Uri(apiUrl),
            };

            // Example: TimeoutSecond 30 gives a 30-second timeout whatever timeoutMinutes is; when
            // TimeoutSecond is 0, timeoutMinutes 10 gives 10 minutes.
            if (TimeoutSecond > 0)
            {
                client.Timeout = new TimeSpan(TimeoutSecond * TimeSpan.TicksPerSecond);
            }
            else
            {
                client.Timeout = new TimeSpan(timeoutMinutes * TimeSpan.TicksPerMinute);
            }

            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            
            // Forwards the current web caller's user agent and IPv4 address; outside a web request
            // both headers are empty strings.
            client.DefaultRequestHeaders.Add("UserAgent", ServiceLocator.HttpContext?.Request?.GetUserAgent()?.ToString() ?? string.Empty);
            client.DefaultRequestHeaders.Add("UserAddr", ServiceLocator.HttpContext?.Connection?.RemoteIpAddress?.MapToIPv4().ToString()??string.Empty);

            // fillHeader runs last, so it can add to the headers set above.
            if (fillHeader != null)
            {
                fillHeader(client);
            }

            return client;
        }
        #endregion
    }

    /// <summary>
    /// Json帮助类
    /// </summary>
    internal static class JsonHelper
    {
        /// <summary>
        /// 序列化为json字符串
        /// </summary>
        public static string ToJson(object obj)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// 判断json格式是否正确
        /// </summary>
        /// <param name="strInput">要判断的字符串</param>
        /// <returns>是有效的json返回true，否则返回false</returns>
        public static bool IsValidJson(string strInput)
        {



            // The bracket check is a quick filter that counts only objects and arrays, so valid
            // JSON like '123' returns false. A bracketed string that fails JToken.Parse also
            // returns false after the error is printed to the console.
            strInput = strInput.Trim();
            if ((strInput.StartsWith("{") && strInput.EndsWith("}")) || (strInput.StartsWith("[") && strInput.EndsWith("]")))
            {
                try
                {
                    JToken.Parse(strInput);//转换为json,如果不是则进入catch

                    return true;
                }
                catch (Newtonsoft.Json.JsonReaderException jex)
                {
                    Console.WriteLine(jex.Message);
                    return false;
                }
                catch (Exception ex) //exception in parsing json
                {
                    Console.WriteLine(ex.ToString());
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
    }
}

/*
 * Calls OMS service endpoints with a token-carrying JSON envelope and unwraps the reply. Each
 * public Call first makes sure an instance token exists through GetToken, which tries the shared
 * cache for the current user and otherwise requests one from the service. CallService then posts
 * {tk, v} to the OMS base URL plus the relative path and returns v when the reply code is '200'. A
 * '505' reply refreshes the token and the cache but still throws, so the caller must retry. The
 * token lives both in the _token field and in the cache, keyed per tenant and user.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using System;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Proxy.ThirdParty
{
    public class OMSAPIServiceProxy
    {
        private string _baseUrl;
        private string _token;
        private string _ttid;

        public OMSAPIServiceProxy(string ttid)
        {
            _ttid = ttid;
            Initialize();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private void Initialize()
        {
            // The base URL comes from the 'OMS' API entry in the framework config, and CallService
            // joins it to the relative path with '/'.
            _baseUrl = QuantumFrameWorkCoreConfig.GetApiUrl("OMS");
        }

        /// <summary>
        /// 调用服务
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="relatedUrl"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public string Call<T>(string relatedUrl, string model)
        {
            try
            {

                // The token is fetched once per instance and reused until a 505 reply replaces it.
                if (string.IsNullOrEmpty(_token))
                    GetToken();

                if (string.IsNullOrEmpty(_token))
                    throw new BusinessException("未获取到token");

                var obj = CallService<T>(relatedUrl, model);

                // Primitive or string results are returned through ToString; for example, T int
                // and v 5 give '5'. Other types are reserialized as indented JSON with nulls
                // dropped and dates as yyyy-MM-dd HH:mm:ss.
                if (typeof(T).IsPrimitive || obj is string)
                    return obj.ToString();
                else
                {
                    var js = new Newtonsoft.Json.JsonSerializerSettings()
                    {
                        NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                        DateFormatString = "yyyy-MM-dd HH:mm:ss",
                        Formatting = Newtonsoft.Json.Formatting.Indented,
                    };
                    return Newtonsoft.Json.JsonConvert.SerializeObject(obj, js);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// 调用服务
        /// </summary>
        /// <typeparam name="TA"></typeparam>
        /// <typeparam name="TR"></typeparam>
        /// <param name="relatedUrl"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public TR Call<TA, TR>(string relatedUrl, TA model)
        {
            try
            {

                if (string.IsNullOrEmpty(_token))
                    GetToken();

                if (string.IsNullOrEmpty(_token))
                    throw new BusinessException("未获取到token");

                // Unlike the string overload, the result comes back as TR without reserialization,
                // and model is sent as an object.
                return CallService<TA, TR>(relatedUrl, model);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 获取token
        /// </summary>
        /// <returns></returns>
        public void GetToken()
        {
            // Cache first. A miss calls the service and stores the new token; an empty service
            // reply leaves _token empty and the cache untouched.
            _token = GetFromCache();
            if (string.IsNullOrEmpty(_token))
            {
                _token = GetCallService();//到对应的服务中获取token
                SetToCache();
            }
        }


        /// <summary>
        /// 调用服务获取token
        /// </summary>
        private string GetCallService()
        {

            // The ssid comes from UserContext.SetLoginUser for the current login user and is
            // inserted into hand-built JSON as is.
            string ssid = UserContext.SetLoginUser(UserContext.GetLoginUser(), false);
            // This goes through the string overload of CallService, so the current _token is sent
            // with the request; when it is null, it is omitted from the body.
            TokenEntity token = CallService<TokenEntity>("SCMBaseService/GetTokenBySsid", "{ \"Ssid\":\"" + ssid + "\"}");
            if (token == null)
                return null;
            return token.Token;
        }

        private string GetCacheKey()
        {
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            // Example: TTID 'T1' and UserInfoId 42 give 'T1_Message_Ssid_42', so proxies for the
            // same tenant and user share one cache entry.
            return user.TTID + "_Message_Ssid_" + user.UserInfoId.ToString();
        }
        private string GetFromCache()
        {
            var cacke = CacheManager.GetCache();
            return cacke.Get<string>(GetCacheKey());
        }

        private void SetToCache()
        {
            if (string.IsNullOrEmpty(_token))
                return;
            var cacke = CacheManager.GetCache();
            // Entries live 120 minutes, and an empty token is never cached.
            cacke.Set<string>(GetCacheKey(), _token, DateTime.Now.AddMinutes(120));
        }

        /// <summary>
        /// 调用服务（返回新的信息）
        /// </summary>
        /// <param name="relatedUrl"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        private TR CallService<TA, TR>(string relatedUrl, TA model)
        {
            HttpItem item = new HttpItem();
            item.Method = "POST";
            item.ContentType = "application/json";
            item.URL = string.Format("{0}/{1}", _baseUrl, relatedUrl);
            item.Encoding = System.Text.Encoding.UTF8;
            item.PostEncoding = System.Text.Encoding.UTF8;
            // tk is left out when _token is null because nulls are ignored; v keeps the model's
            // own shape.
            item.Postdata = Newtonsoft.Json.JsonConvert.SerializeObject(new RequestArgs { tk = _token, v = model },
                new Newtonsoft.Json.JsonSerializerSettings()
                {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                    DateFormatString = "yyyy-MM-dd HH:mm:ss",
                    Formatting = Newtonsoft.Json.Formatting.Indented,
                });
            HttpHelper helper = new HttpHelper();
            var result = helper.GetHtml(item);
            // The error message includes the base URL.
            if (result.StatusCode != System.Net.HttpStatusCode.OK)
                throw new BusinessException("url" + _baseUrl + "状态码:" + result.StatusCode + ";说明:" + result.StatusDescription);

            RessultArgs<TR> argsResult = null;
            try
            {
                // A body that does not deserialize is logged together with the request and
                // rethrown.
                argsResult = Newtonsoft.Json.JsonConvert.DeserializeObject<RessultArgs<TR>>(result.Html);
            }
            catch (Exception ex)
            {
                //打印接口调用记录
                LogEx.LogInfo(string.Format(@"反序列化失败:Request={0},Response={1}", item.Postdata, result.Html));
                throw ex;
            }
            // c is a string, so only exactly '200' counts as success. Any other code throws with
            // the service message.
            if (argsResult.c == 200.ToString())
                return argsResult.v;
            else if (argsResult.c == 505.ToString())
            {
                // A 505 requests a new token from the service and stores it in the cache.
                // The call still throws, and a retry is up to the caller.
                _token = null;
                _token = GetCallService();
                SetToCache();
                throw new BusinessException("状态码:" + argsResult.c + ";说明:" + argsResult.msg)
                   ;
            }
            else
                throw new BusinessException("状态码:" + argsResult.c + ";说明:" + argsResult.msg)
                   ;

        }

        /// <summary>
        /// 调用服务（返回新的信息）
        /// </summary>
        /// <param name="relatedUrl"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        private T CallService<T>(string relatedUrl, string model)
        {
            HttpItem item = new HttpItem();
            item.Method = "POST";
            item.ContentType = "application/json";
            item.URL = string.Format("{0}/{1}", _baseUrl, relatedUrl);
            item.Encoding = System.Text.Encoding.UTF8;
            item.PostEncoding = System.Text.Encoding.UTF8;
            // v here is the model string itself, so it is serialized as a quoted, escaped JSON
            // string value, not as a nested object.
            item.Postdata = Newtonsoft.Json.JsonConvert.SerializeObject(new RequestArgs { tk = _token, v = model },
                new Newtonsoft.Json.JsonSerializerSettings()
                {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                    DateFormatString = "yyyy-MM-dd HH:mm:ss",
                    Formatting = Newtonsoft.Json.Formatting.Indented,
                });
            HttpHelper helper = new HttpHelper();
            var result = helper.GetHtml(item);
            if (result.StatusCode != System.Net.HttpStatusCode.OK)
                throw new BusinessException("url" + _baseUrl + "状态码:" + result.StatusCode + ";说明:" + result.StatusDescription)
                    ;

            RessultArgs<T> argsResult = null;
            try
            {
                argsResult = Newtonsoft.Json.JsonConvert.DeserializeObject<RessultArgs<T>>(result.Html);
            }
            catch (Exception ex)
            {
                //打印接口调用记录
                LogEx.LogInfo(string.Format(@"反序列化失败:Request={0},Response={1}", item.Postdata, result.Html));
                throw ex;
            }
            if (argsResult.c == 200.ToString())
                return argsResult.v;
            else if (argsResult.c == 505.ToString())
            {
                // Same 505 handling as the two-type overload. GetCallService calls this method
                // again, so the token request itself goes through this path.
                _token = null;
                _token = GetCallService();
                SetToCache();
                throw new BusinessException("状态码:" + argsResult.c + ";说明:" + argsResult.msg)
                   ;
            }
            else
                throw new BusinessException("状态码:" + argsResult.c + ";说明:" + argsResult.msg)
                   ;


        }

        /// <summary>
        /// 请求的参数，限定wh2使用，wh1请勿使用
        /// </summary>
        public class RequestArgs
        {
            /// <summary>
            /// Request envelope: v is the payload and tk the token.
            /// </summary>
            public object v { get; set; }
            public string tk { get; set; }

        }

        /// <summary>
        /// 结果参数
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public class RessultArgs<T>
        {
            /// <summary>
            /// Reply envelope; c holds the status code as text and is compared with '200' and
            /// '505'.
            /// </summary>
            public string c { get; set; }
            public string msg { get; set; }
            public T v { get; set; }

        }
    }
}

/*
 * Creates waybills through a carrier's open API and manages the access token those calls need.
 * Before a business call, AuthorizeTokenKy uses the cached token record to choose between a fresh
 * fetch and a refresh. GetToken stores the reply in the kysyTokenResponse field and in the cache.
 * GetWebResponse reads that field for the token header, so authorization must run first on the
 * same instance. SendRequest signs and posts every request, and ParseWebResponse turns the reply
 * into a waybill number, the raw text or a BusinessException.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using Quantum.Framework;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using SCM.WMS7.Service.ThreeCarrierInterface.TS;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 空运
    /// </summary>
    public class CarrierApi_KYSY : ThreeCarrierInterfaceAPIPrintProxy, IThreeCarrierECommercePlatformAuth
    {
        /// <summary>
        /// 基础路径
        /// </summary>
        private readonly string baseUrl;

        /// <summary>
        /// 获取Token方法
        /// </summary>
        private string tokenMethod;

        /// <summary>
        /// 刷新Token方法
        /// </summary>
        private readonly string refreshMethod;

        /// <summary>
        /// 创单
        /// </summary>
        private readonly string createOrdeMethodr;

        /// <summary>
        /// 电子面单附加Json数据
        /// </summary>
        private readonly string eadditionOrderMethod;

        /// <summary>
        /// 缓存
        /// </summary>
        private readonly ICache cache;

        /// <summary>
        /// token缓存key后缀
        /// </summary>
        private const string KYSY_ACCESSTOKEN = "WAYBILLNO_KYSYORKY_ACCESSTOKEN";

        /// <summary>
        /// token返回信息
        /// </summary>
        private KysyTokenResponseDTO kysyTokenResponse;

        private string waybillCode;

        /// <summary>
        /// 需要重新获取token的返回码
        /// </summary>
        private int[] codes;

        /// <summary>
        /// 是否已重新获取过token
        /// </summary>
        private bool isTryGetToken;

        /// <summary>
        /// Sets fixed endpoints and the list of reply codes that trigger one token re-fetch. The
        /// two method names are sent in the "method" header, not as URLs.
        /// </summary>
        public CarrierApi_KYSY(IWmsWorkContext unity) : base(unity)
        {
            cache = CacheManager.GetCache();
            baseUrl = "https://open.ky-express.com/router/rest";
            tokenMethod = "https://open.ky-express.com/security/token";
            refreshMethod = "https://open.ky-express.com/security/token/refresh";
            createOrdeMethodr = "open.api.openCommon.batchOrder";//正式环境
            eadditionOrderMethod = "open.api.openCommon.createChildYdCode";//正式环境
            kysyTokenResponse = new KysyTokenResponseDTO();
            // Codes 6000–6003 are treated as token or credential problems. GetToken and
            // ParseWebResponse both test reply codes against this array.
            codes = new[]
            {
                6000, 6001, 6002, 6003
            };
        }

        #region 异常处理
        /// <summary>
        /// 返回数据自定义处理
        /// </summary>
        /// <returns></returns>
        public override object ResponseData => new { resResponse.WayBill };
        #endregion
        #region non virtual properties

        protected override EncryptType EncryptType => EncryptType.MD5;
        protected override EncodeType EncodeType => EncodeType.Hex;
        protected override TSType TSType => TSType.DateTime;

        #endregion

        /// <summary>
        /// 快运授权
        /// </summary>
        public void AuthorizeToken()
        {
            // Public entry point for authorization; it shares the same path as the per-request
            // preparation below.
            AuthorizeTokenKy();
        }

        protected override void PrepareOtherInfo(Args args)
        {
            // AuthorizeTokenKy reads the instance's args member, not this parameter, so that
            // member must already be set.
            AuthorizeTokenKy();
        }

        /// <summary>
        /// 授权
        /// </summary>
        private void AuthorizeTokenKy()
        {
            // A non-empty AccessToken setting replaces the token endpoint address. The change
            // stays on the instance and is reused later, including by the retry in GetToken.
            tokenMethod = string.IsNullOrEmpty(args.Common.AccessToken) ? tokenMethod : args.Common.AccessToken;

            //必须要有这个json串
            var tokenJsonBody = $@"{{""appkey"":""{args.Common.AppKey}"",""appsecret"":""{args.Common.AppSecret}""}}";
            // The key combines the warehouse GID, the interface ID and a fixed suffix, so each
            // warehouse and interface pair has its own token entry. If WhModel is null, the GID
            // part is empty.
            var cacheAccessTokenKey = $"{WhModel?.WH_GID}{CarrierInterface.CARRIER_INTERFACE_ID}{KYSY_ACCESSTOKEN}";

            // The cached path is used only when the request URL contains the router address. Any
            // other URL goes straight to a full fetch at the end of this method.
            if (args.HttpInfo.Url.Contains(@"https://open.ky-express.com/router/rest"))//国内运单接口获取token
            {
                var tokenModels = cache.Get<TokenDTO>(cacheAccessTokenKey);
                if (tokenModels != null)
                {
                    var beforeTime = tokenModels.pullTokenTime;//上次获取token的时间
                    // Expiry is judged from the saved pull time. For example, a token pulled at
                    // 10:00 with expire_time 7200 gives 7200 elapsed seconds at 12:00, so a new
                    // token is fetched with appkey and appsecret. At 11:00 only 3600 seconds have
                    // passed, so the refresh branch runs.
                    if ((DateTime.Now - beforeTime).TotalSeconds >= tokenModels.expire_time)//过期，重新获取
                    {
                        LogEx.LogInfo($"接口token已过期，重新获取token，url：{tokenMethod}");
                        GetToken(tokenJsonBody, cacheAccessTokenKey, tokenMethod);
                        return;
                    }

                    //没有过期，直接刷新
                    LogEx.LogInfo($"刷新token，url：{tokenMethod}");
                    // An unexpired cached entry still causes a network call: the stored
                    // refresh_token is posted to the refresh endpoint in place of the key and
                    // secret.
                    tokenJsonBody = $@"{{""refresh_token"":""{tokenModels.refresh_token}""}}";
                    GetToken(tokenJsonBody, cacheAccessTokenKey, refreshMethod);
                    return;
                }

                //为空，重新获取
                LogEx.LogInfo($"从缓存key{cacheAccessTokenKey}位获取到token信息,开始请求接口获取，url：{tokenMethod}");
            }

            // Reached when there is no cached entry or when the URL is not the router address; it
            // fetches a new token with appkey and appsecret.
            GetToken(tokenJsonBody, cacheAccessTokenKey, tokenMethod);
        }

        /// <summary>
        /// 重新请求token
        /// </summary>
        /// <param name="tokenJsonBody">POST请求参数</param>
        /// <param name="cacheAccessTokenKey">缓存key</param>
        /// <param name="method">请求地址</param>
        private void ReGetToken(string tokenJsonBody, string cacheAccessTokenKey, string method)
        {
            GetToken(tokenJsonBody, cacheAccessTokenKey, method);
        }

        /// <summary>
        /// 设置access_token到缓存中
        /// </summary>
        /// <param name="cacheAccessTokenKey">缓存key</param>
        private void SetToken(string cacheAccessTokenKey)
        {
            ClearCacheToken(cacheAccessTokenKey);
            // The pull time is stamped locally, and AuthorizeTokenKy later compares it against
            // expire_time.
            kysyTokenResponse.data.pullTokenTime = DateTime.Now;
            cache.Add(cacheAccessTokenKey, JsonConvert.JsonSerializer(kysyTokenResponse.data, false));
        }

        /// <summary>
        /// 清除access_token缓存
        /// </summary>
        /// <param name="cacheAccessTokenKey">缓存key</param>
        private void ClearCacheToken(string cacheAccessTokenKey)
        {
            cache.Remove(cacheAccessTokenKey);
        }

        /// <summary>
        /// 获取Token
        /// </summary>
        /// <param name="tokenJsonBody"></param>
        /// <param name="cacheAccessTokenKey"></param>
        /// <param name="method"></param>
        private void GetToken(string tokenJsonBody, string cacheAccessTokenKey, string method)
        {
            // Token calls pass default values for the token, key, secret and method. With
            // isPullToken set, GetRequest sends none of the auth headers, and the body is masked
            // in the log.
            var tokenResult = SendRequest(method, default, default, default, default, tokenJsonBody, true);
            if (string.IsNullOrEmpty(tokenResult))
            {
                throw new BusinessException($"url：{method}，获取token返回结果为空");
            }

            LogEx.LogInfo("获取token返回结果已接收");
            // Overwrites the shared reply field that GetWebResponse later reads for the token
            // header.
            kysyTokenResponse = JsonConvert.DeserializeObject<KysyTokenResponseDTO>(tokenResult);
            // The retry runs at most once per instance, because isTryGetToken is set and never
            // cleared. The nested call replaces kysyTokenResponse and caches it. After it returns,
            // the checks below run on the nested result, and SetToken runs again.
            if (!isTryGetToken && codes.Contains(kysyTokenResponse.code))
            {
                //清除缓存
                ClearCacheToken(cacheAccessTokenKey);
                isTryGetToken = true;
                LogEx.LogInfo($"返回码code为6000,6001,6002,6003之一时，重新获取token，url：{tokenMethod}");
                tokenJsonBody = $@"{{""appkey"":""{args.Common.AppKey}"",""appsecret"":""{args.Common.AppSecret}""}}";
                ReGetToken(tokenJsonBody, cacheAccessTokenKey, tokenMethod);
            }

            // Both an empty token and a failed reply throw, so a reply without a token never
            // reaches the cache.
            if (kysyTokenResponse == null || string.IsNullOrEmpty(kysyTokenResponse.data?.token))
            {
                throw new BusinessException($"token为空，请先获取token");
            }

            if (!kysyTokenResponse.success)
            {
                throw new BusinessException($"获取token失败,{kysyTokenResponse.msg}");
            }

            SetToken(cacheAccessTokenKey);
        }

        /// <summary>
        /// 生成请求body
        /// </summary>
        /// <returns></returns>
        protected override Dictionary<string, string> BuilderBodyParam(Args args)
        {
            // GetWebResponse reads the request JSON back under this same key.
            return new Dictionary<string, string>()
            {
                { "bodyKey", args.Data }
            };
        }

        /// <summary>
        /// This carrier has no cloud-print request (like CaiNiao): no print body and no print signature.
        /// </summary>
        protected override Dictionary<string, string> BuilderPrintBodyParam(Args args)
        {
            // A null print body marks the carrier as having no cloud-print request.
            return null;
        }

        protected override string GetOriginalPrintSignStr(Args args)
        {
            // Returns null for the same reason: there is no print request, so there is nothing to
            // sign.
            return null;
        }

        /// <summary>
        /// 获取待签名原字符串
        /// </summary>
        /// <returns></returns>
        protected override string GetOriginalSignStr(Args args)
        {
            // Uses the same secret, timestamp and data order as the header signature built in
            // SendRequest. The timestamp here is taken by a separate Timestamp() call.
            return $"{args.Common.AppSecret}{Timestamp()}{args.Data}";
        }

        protected override string GetWebResponse(Args args, Dictionary<string, string> bodyParam, string url = "")
        {
            var interfaceName = CarrierInterface.CARRIER_INTERFACE_NAME;
            // With an empty url, the configured HttpInfo.Url is used. Any non-empty url argument
            // is replaced by baseUrl rather than used as given.
            url = string.IsNullOrEmpty(url) ? args.HttpInfo.Url : baseUrl;
            LogEx.LogInfo($"{interfaceName}接口地址:{url}");
            var bodyJson = bodyParam["bodyKey"].ToString();
            LogEx.LogInfo($"{interfaceName}接口参数:{bodyJson}");
            // The token comes from the last GetToken reply held on the instance. The method header
            // is always the batch-order method.
            var response = SendRequest(url, kysyTokenResponse.data.token, args.Common.AppKey, args.Common.AppSecret, createOrdeMethodr, bodyJson);
            LogEx.LogInfo($"{interfaceName}接口返回数据:{response}");

            var parseResult = ParseWebResponse(response);
            // When the flag is false, the Result's msg becomes the exception text. Otherwise data
            // is either the first waybill number or the raw reply, depending on the caller type.
            if (!parseResult.flag)
            {
                throw new BusinessException(parseResult.msg);
            }

            return parseResult.data;
        }

        /// <summary>
        /// 解析WEB请求返回值
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        protected override Result<string> ParseWebResponse(string response)
        {
            // Empty text, JSON that deserializes to null and success=false all throw before any
            // Result is built. As a result, every Result returned below comes from a reply marked
            // successful.
            if (string.IsNullOrEmpty(response))
            {
                throw new BusinessException("接口请求返回值为空");
            }

            var resp = JsonConvert.DeserializeObject<BusinessResponseDTO>(response);
            if (resp == null)
            {
                throw new BusinessException($"接口反序列化值为空");
            }

            if (!resp.success)
            {
                throw new BusinessException($"接口请求有误，错误信息：{resp.msg}");
            }

            // Other calls get the first waybill number only (as CarrierApi_JDKD does); interface calls the raw reply.
            if (!Request.IsInterfaceInvoke)
            {
                // For a non-interface caller, flag is true only when the success list has at least
                // one entry. For example, an empty success list and a failure entry with message
                // "X" give flag false and msg "X", and GetWebResponse then throws "X".
                return new Result<string>() { flag = resp.data?.success?.Count > 0, data = resp.data?.success?.FirstOrDefault()?.waybillNumber, msg = resp.data?.failure?.FirstOrDefault()?.message ?? resp.msg };
            }

            // An interface caller gets the raw reply text. A code in 6000–6003 still marks the
            // Result as failed, even though success was true.
            if (codes.Contains(resp.code))
            {
                return new Result<string>()
                {
                    flag = false,
                    data = response,
                    msg = resp.msg
                };
            }

            return new Result<string>()
            {
                flag = resp.success,
                data = response,
                msg = resp.msg
            };
        }

        /// <summary>  
        /// http post request  
        /// </summary>  
        /// <param name="baseUrl">基础路径</param>  
        /// <param name="token">TOKEN</param>  
        /// <param name="appKey">appKey</param>  
        /// <param name="appScrept">appScrept</param>  
        /// <param name="method">请求方法</param>  
        /// <param name="paramJson">JSON数据</param> 
        /// <param name="isPullToken">是否为获取token</param>
        /// <returns></returns>  
        public static string SendRequest(string baseUrl, string token, string appKey, string appScrept, string method, string paramJson, bool isPullToken = false)
        {
            try
            {
                // The same millisecond timestamp is used both in the signature and in the
                // timestamp header.
                var timestamp = Timestamp();
                // The signature covers secret, timestamp and body. For token pulls the secret
                // argument is null, which string concatenation treats as empty, and the sign
                // header is not sent.
                var sign = SignKYSY(appScrept + timestamp + paramJson);

                var uri = GetUrl(baseUrl);
                // Token request bodies carry the appsecret or refresh_token, so the log shows
                // "***" in place of the body.
                var logParamJson = isPullToken ? "***" : paramJson;
                LogEx.LogInfo($@"sign：{sign}；appKey：{appKey}，method：{method}" +
                                    $@"paramJson：{logParamJson}；isPullToken：{isPullToken}");

                var request = GetRequest(uri, token, appKey, timestamp, sign, method, isPullToken);
                LogEx.LogInfo("Request Body:" + logParamJson);
                Send(paramJson, request);
                return GetResponse(request);
            }
            catch (Exception ex)
            {
                LogEx.LogInfo("Error occur when send request,Message is " + ex.Message);
                // A bare throw rethrows the exception with its stack intact after it is logged.
                // HttpWebRequest raises WebException for error statuses and timeouts, and those
                // reach callers this way.
                throw;
            }
        }

        /// <summary>
        /// 获取请求URI
        /// </summary>
        /// <param name="baseUrl"></param>
        /// <returns></returns>
        private static Uri GetUrl(string baseUrl)
        {
            return new Uri(baseUrl);
        }
        /// <summary>
        /// 获取请求参数
        /// </summary>
        /// <param name="uri">URI</param>
        /// <param name="token">TOKEN</param>
        /// <param name="appKey">APPKey</param>
        /// <param name="timestamp">时间戳</param>
        /// <param name="sign">签名</param>
        /// <param name="method">请求方法</param>
        /// <returns></returns>
        private static HttpWebRequest GetRequest(Uri uri, string token, string appKey, string timestamp, string sign, string method, bool isPullToken = false)
        {
            var req = (HttpWebRequest)WebRequest.CreateDefault(uri);
            // With Expect100Continue off, the body is sent at once rather than after waiting for a
            // 100-Continue reply from the server.
            req.ServicePoint.Expect100Continue = false;
            req.Method = "POST";
            req.KeepAlive = false;
            req.Accept = "*/*";
            if (isPullToken)
            {
                // Token endpoints receive only this content type. They get no token, sign or
                // appkey headers.
                req.ContentType = "application/json;X-from=openapi_app";
            }
            else
            {
                // Business calls carry authentication in headers, while the body is the plain JSON
                // payload.
                req.ContentType = "application/json";
                req.Headers.Add("token", token);
                req.Headers.Add("sign", sign);
                req.Headers.Add("appkey", appKey);
                req.Headers.Add("method", method);
                req.Headers.Add("timestamp", timestamp);
                req.Headers.Add("format", "JSON");
            }

            // Timeout limits waiting for the response, and ReadWriteTimeout limits each stream
            // read or write. Both are 10 seconds.
            req.Timeout = 10000;
            req.ReadWriteTimeout = 10000;
            return req;
        }
        /// <summary>
        /// 发送请求
        /// </summary>
        /// <param name="requestBody"></param>
        /// <param name="req"></param>
        private static void Send(string requestBody, HttpWebRequest req)
        {
            // Disposing the request stream completes the body before GetResponse is called.
            using (Stream requestStream = req.GetRequestStream())
            {
                // The body is encoded as UTF-8, matching the encoding used for the signature.
                byte[] sendData = Encoding.GetEncoding("UTF-8").GetBytes(requestBody);
                requestStream.Write(sendData, 0, sendData.Length);
            }
        }
        /// <summary>
        /// 获取返回结果
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        private static string GetResponse(HttpWebRequest req)
        {
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                Encoding encoding = Encoding.GetEncoding("UTF-8");
                using (Stream stream = resp.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream, encoding))
                    {
                        // Reads the whole reply as UTF-8. The using blocks release the response
                        // and connection even when reading throws.
                        return reader.ReadToEnd();
                    }
                }
            }
        }
        /// <summary>
        /// 加密请求参数，获取签名
        /// </summary>
        /// <param name="jsonBody"></param>
        /// <returns></returns>
        private static string SignKYSY(string jsonBody)
        {

            // MD5 gives 16 bytes, so the loop produces 32 lowercase hex characters.
            using (MD5 md5Hash = MD5.Create())
            {
                byte[] data = Encoding.UTF8.GetBytes(jsonBody);
                byte[] hashBytes = md5Hash.ComputeHash(data);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("x2"));
                }

                // The hex string is upper-cased, so the header carries 32 uppercase hex
                // characters.
                return sb.ToString().ToUpper();
            }

        }
        private static string Timestamp()
        {
            var nowTime = DateTime.Now;
            // The local offset is attached, so the Unix conversion gives true UTC epoch
            // milliseconds, currently a 13-digit string.
            DateTimeOffset dateTimeOffset = new DateTimeOffset(nowTime);
            return dateTimeOffset.ToUnixTimeMilliseconds().ToString();
        }
    }
}

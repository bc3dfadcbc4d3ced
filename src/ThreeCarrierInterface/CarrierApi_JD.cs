/*
 * Connects to the JD logistics open platform: it exchanges an authorization code for an access
 * token, supplies the signing strings and form parameters for the base proxy's waybill request,
 * parses that reply, and fetches print data. Signatures are the app secret, parameter names and
 * values in a fixed order, and the secret again, MD5-hashed and written as two hex digits per
 * byte. Waybill requests go through base-class hooks; Print posts its JSON body via SendRequest,
 * signed in the query string. URL overrides from the common args persist in instance fields, and
 * res keeps the last parsed waybill reply.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.TS;
using System.Collections.Generic;
using System.IO;
using Quantum.FrameWorkCore.ExceptionEx;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// One instance holds mutable URL fields and the last parsed waybill reply, so that state
    /// carries over between calls made on the same instance.
    /// </summary>
    public class CarrierApi_JD : ThreeCarrierInterfaceAPIPrintProxy, IThreeCarrierECommercePlatformAuth
    {
        /// <summary>
        /// WebMethod方法
        /// </summary>
        private readonly string method;

        /// <summary>
        /// Path that Print passes to SendRequest, which joins it to jdPrintUrl; it is also handed
        /// to OrganizeParamDictionary for print bodies, where print mode leaves out the method key.
        /// </summary>
        private readonly string printMethod;

        /// <summary>
        /// WebMethod方法
        /// </summary>
        private readonly string tokenMethod;

        /// <summary>
        /// WebMethod方法
        /// </summary>
        private readonly string refreshTokenMethod;

        /// <summary>
        /// 大广告地址
        /// </summary>

        private readonly string bigshotMethod;

        /// <summary>
        /// 保存京东全局变量
        /// </summary>
        private JDWaybillNoResponse res;

        /// <summary>
        /// 缓存
        /// </summary>
        private readonly ICache cache;

        /// <summary>
        /// 京东token缓存key
        /// </summary>
        private const string JD_ACCESSTOKEN = "WAYBILLNO_JD_ACCESSTOKEN";

        /// <summary>
        /// 京东刷新token
        /// </summary>
        private const string JD_REFRESHTOKEN = "WAYBILLNO_JD_REFRESHTOKEN";

        /// <summary>
        /// 京东token过期时间6小时
        /// </summary>
        private const int JD_TOKEN_EXPIRE = 21600;

        /// <summary>
        /// Exposes only the waybill number; Print registers this lazily under "RESPONSE", so it is
        /// read when the replacement is resolved, not when Print starts.
        /// </summary>
        public override object ResponseData => new
        {
            WayBill = resResponse.WayBill
        };

        /// <summary>
        /// 京东授权URL
        /// </summary>
        string jdAuthUrl = "https://open-oauth.jd.com/";

        /// <summary>
        /// 京东打印URL
        /// </summary>
        string jdPrintUrl = "https://api.jdl.cn";

        /// <summary>
        /// Replaces the base set of special characters with the platform newline, a bare "\n", a
        /// backslash and a tab.
        /// </summary>
        protected override List<string> SpecialChars => new List<string>
        {
            Environment.NewLine,
            "\\",
            "\n",
            "\t"
        };

        /// <summary>
        /// The token paths have no leading slash and are appended directly to the auth base URL.
        /// The print path is passed to SendRequest, which builds the final URL from it.
        /// </summary>
        public CarrierApi_JD(IWmsWorkContext unity) : base(unity)
        {
            tokenMethod = "oauth2/access_token";
            refreshTokenMethod = "oauth2/refresh_token";
            method = "jingdong.ldop.alpha.waybill.receive";
            printMethod = "/PullDataService/pullData";
            cache = CacheManager.GetCache();
            bigshotMethod = "/jingdong.ldop.alpha.vendor.bigshot.query";
        }
        /// <summary>
        /// The base-class signature uses MD5 with hex encoding; Sign below builds the same pair
        /// through SignBuilder.
        /// </summary>
        protected override EncryptType EncryptType => EncryptType.MD5;

        protected override EncodeType EncodeType => EncodeType.Hex;

        protected override TSType TSType => TSType.DateTime;

        protected override WaybillPrintType PrintType => WaybillPrintType.PDF;
        protected override string Port => "9113";

        /// <summary>
        /// The cast requires the encoder to be a HexEncode. X2 writes each byte as two hex digits,
        /// the same format SignJD uses.
        /// </summary>
        protected override void InitSign(IEncrypt encrypt, IEncode encode)
        {
            ((HexEncode)encode).Type = HexType.X2;
        }

        #region 京东
        /// <summary>
        /// Returning JDCommonArgs here is what lets GetCommonArgs cast args.Common and read v and
        /// code.
        /// </summary>
        protected override ThreeCarrierInterfaceAPIProxy.CommonArgs CreateCommonArgs()
        {
            return new JDCommonArgs();
        }

        /// <summary>
        /// The "as" cast yields null for any other CommonArgs type, and callers read v or code from
        /// the result without a null check.
        /// </summary>
        private JDCommonArgs GetCommonArgs(ThreeCarrierInterfaceAPIProxy.CommonArgs args)
        {
            return args as JDCommonArgs;
        }

        /// <summary>
        /// 京东授权: exchanges the authorisation code for an access token, uses it for this
        /// instance and records it on the carrier interface (CIS_UDF1, expiry in CIS_UDF2).
        /// </summary>
        public void AuthorizeToken()
        {
            // GetToken throws a BusinessException on every failure path, so the token is applied
            // and recorded only after a successful exchange.
            JDTokenReponse token = GetToken(args);
            args.Common.AccessToken = token.access_token;
            new ThreeCarrierECommercePlatformAuthManager(unity).RecordToken(CarrierInterface, token.access_token, null);
        }

        /// <summary>
        /// 获取京东令牌
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private JDTokenReponse GetToken(ThreeCarrierInterfaceAPIProxy.Args args)
        {
            JDCommonArgs commonArgs = GetCommonArgs(args.Common);
            JDTokenRequest request = new JDTokenRequest
            {
                grant_type = "authorization_code",
                code = commonArgs.code
            };
            // These form fields are posted as they are, with no signature; GetJDWebResponse masks
            // app_secret when it logs them.
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("app_key", args.Common.AppKey);
            dic.Add("app_secret", args.Common.AppSecret);
            dic.Add("grant_type", "authorization_code");
            dic.Add("code", commonArgs.code);
            // Writes the override back to the field, so later token requests on this instance keep
            // it. tokenMethod is appended without a separator, so a replacement URL must end with
            // a slash, as the default does.
            jdAuthUrl = string.IsNullOrWhiteSpace(args.Common?.AuthUrl) ? jdAuthUrl : args.Common?.AuthUrl;
            string tokenResults = GetJDWebResponse<JDTokenRequest>(args, dic, null, jdAuthUrl, tokenMethod, "code_token", "application/x-www-form-urlencoded;charset=utf-8");
            // Checks run in order: empty body, JSON that does not deserialize, a non-zero code,
            // then an empty access_token. Each raises a BusinessException that carries the raw
            // response text.
            if (string.IsNullOrWhiteSpace(tokenResults))
            {
                throw new BusinessException(C.R("获取京东CodeToken结果为空"));
            }

            JDTokenReponse tokenResult = tokenResults.DeserializeObject<JDTokenReponse>();
            if (tokenResult == null)
            {
                throw new BusinessException(C.R("获取京东CodeToken序列化失败,[" + tokenResults + "],请检查！"));
            }

            if (tokenResult.code != 0)
            {
                throw new BusinessException(C.R("获取京东CodeToken失败,[" + tokenResults + "],请检查！"));
            }

            if (string.IsNullOrEmpty(tokenResult.access_token))
            {

                throw new BusinessException("获取京东Token失败,[" + tokenResults + "],请检查！");
            }
            return tokenResult;
        }


        /// <summary>
        /// 获取刷新令牌时间，取token时间+1
        /// </summary>
        /// <param name="tokenExpires"></param>
        /// <returns></returns>
        private DateTime GetRefreshTokenExpireDate(int tokenExpires)
        {
            // Adds one day to the token lifetime. For example, tokenExpires = JD_TOKEN_EXPIRE
            // (21600) gives now + 108000 seconds, which is 30 hours from now.
            return DateTime.Now.AddSeconds(tokenExpires + 86400);
        }

        protected override void ConvertOtherInfo(ThreeCarrierInterfaceAPIProxy.Args args)
        {

        }

        /// <summary>
        /// Has two modes. When param is given (token exchange), it is posted unchanged. When param
        /// is null, sortModel is serialized, signed over a key-sorted copy and wrapped by
        /// OrganizeParamDictionary in non-print form. In both modes the request goes to postUrl +
        /// method.
        /// </summary>
        private string GetJDWebResponse<T>(ThreeCarrierInterfaceAPIProxy.Args args, Dictionary<string, string> param, T sortModel,
            string postUrl, string method, string tips = "", string contentType = "application/x-www-form-urlencoded;charset=utf-8")
        {
            LogEx.LogInfo("订单[" + orderCache?.GetOrder()?.SHIPPING_ORDER_ID + "]获取" + tips + "开始");
            JDCommonArgs commonArgs = GetCommonArgs(args.Common);
            Dictionary<string, string> dic = null;
            if (param == null)
            {
                string queryParamJson = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(sortModel, false);
                // The signed text is built from a recursively key-sorted copy, so property order
                // in the model does not change the signature.
                string paramJson = Newtonsoft.Json.JsonConvert.SerializeObject(KeySort(JObject.Parse(queryParamJson)));
                // Parameter names follow alphabetical order, wrapped by the secret at both ends:
                // app_key, method, param_json, timestamp, v.
                string rawsign = args.Common.AppSecret + "app_key" + args.Common.AppKey + "method" + method + "param_json" + paramJson + "timestamp" + args.TS + "v" + commonArgs.v + args.Common.AppSecret;
                string sign = Sign(rawsign);
                dic = OrganizeParamDictionary(args.Common.AppKey, method, args.Common.AccessToken, queryParamJson, args.TS, commonArgs.v, sign, false);
            }
            else
            {
                dic = param;
            }

            // Plain concatenation with no separator, so the slash must already be on one side.
            string url = postUrl + method;


            var carrierInterfaceName = CarrierInterface.CARRIER_INTERFACE_NAME;
            LogEx.LogInfo(carrierInterfaceName + "接口地址:" + url);
            var logParamStr = new StringBuilder();
            foreach (var paramInfo in dic)
            {
                // The values of app_secret and access_token are logged as "***"; all other values
                // are logged in full.
                bool isSecret = paramInfo.Key == "app_secret" || paramInfo.Key == "access_token";
                logParamStr.Append(paramInfo.Key + "=" + (isSecret ? "***" : paramInfo.Value) + ",");
            }

            LogEx.LogInfo(carrierInterfaceName + "接口地址:【" + url + "】接口参数:【" + logParamStr.ToString() + "】");
            // The request is a POST only when args.HttpInfo.Method is Post; URI encoding follows
            // args.HttpInfo.NeedEncodeURI.
            string resultStr = HttpRequestHelper.GetWebResponse(url, dic, args.HttpInfo.Method == HttpMethod.Post, args.HttpInfo.NeedEncodeURI, contentType);
            // The response body is logged only for self-built requests; replies to caller-supplied
            // parameters, such as token responses, are logged as "***".
            LogEx.LogInfo(carrierInterfaceName + "接口返回数据:" + (param == null ? resultStr : "***"));

            LogEx.LogInfo("订单[" + orderCache?.GetOrder()?.SHIPPING_ORDER_ID + "]获取" + tips + "结束");
            return resultStr;
        }

        /// <summary>
        /// Builds a fresh encrypter and encoder from the EncryptType and EncodeType overrides, then
        /// applies InitSign before encoding. The result is the MD5 hash as X2 hex.
        /// </summary>
        private string Sign(string originalStr)
        {
            IEncrypt encrypt = SignBuilder.CreateEncrypt(EncryptType);
            IEncode encode = SignBuilder.CreateEncode(EncodeType);
            InitSign(encrypt, encode);
            return encode.Encode(encrypt.Encrypt(originalStr));
        }

        #region 京东电子面单打印
        public override void Print()
        {
            // Registered before the request so the lazy value can read resResponse later, after
            // PrintInfo has been filled in.
            AddReplaceObjs("RESPONSE", new Lazy<object>(() =>
            {
                return ResponseData;
            }));
            // PrintArgs is read right after, so it must be built before SendRequest.
            BuildPrintArgs();
            var result = string.Empty;

            // The signature is computed inside GetUri with GenerateSign and a fixed version "2.0",
            // not from commonArgs.v or the base signing path.
            result = SendRequest(jdPrintUrl, printMethod, "jdcloudprint", PrintArgs.Common.AppKey, PrintArgs.Common.AppSecret,
                PrintArgs.Common.AccessToken, "2.0", PrintArgs.Data);

            LogEx.LogInfo("订单" + Request.SHIPPING_ORDER_ID + "打印接口返回数据:" + result);
            if (string.IsNullOrWhiteSpace(result))
            {
                throw new BusinessException("获取京东Print结果为空");
            }

            JDPrintReponse resultData = result.DeserializeObject<JDPrintReponse>();
            if (resultData == null)
            {
                throw new BusinessException("获取京东Print序列化失败,[" + result + "],请检查！");
            }

            // A null or empty prePrintDatas throws; when several entries come back, only the first
            // entry's perPrintData is kept.
            if (resultData.prePrintDatas == null || !resultData.prePrintDatas.Any())
            {
                throw new BusinessException("获取京东Print获取打印失败,[" + result + "],请检查！");
            }
            resResponse.PrintInfo = resultData.prePrintDatas.FirstOrDefault()?.perPrintData;

            LogEx.LogInfo("订单[" + orderCache?.GetOrder()?.SHIPPING_ORDER_ID + "]京东打印返回信息：" + resResponse.PrintInfo);
        }
        #endregion

        /// <summary>
        /// Signs the request, puts the credentials and signature in the query string, and posts
        /// requestBody as JSON. Any exception is logged and rethrown with "throw;", which keeps its
        /// original stack trace.
        /// </summary>
        public static string SendRequest(string baseUrl, string method, string domain, string appKey, string appSecret, string accessToken, string version, string requestBody)
        {
            HttpWebRequest req = GetRequest(GetUri(baseUrl, method, domain, appKey, appSecret, accessToken, version, requestBody));
            try
            {
                Send(requestBody, req);
                return GetResponse(req);
            }
            catch (Exception e)
            {
                LogEx.LogInfo("Error occur when send request,Message is " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// The body is written as UTF-8 bytes, and disposing the stream finishes the request body.
        /// </summary>
        private static void Send(string requestBody, HttpWebRequest req)
        {
            using (Stream dataStream = req.GetRequestStream())
            {
                byte[] data = Encoding.GetEncoding("UTF-8").GetBytes(requestBody);
                dataStream.Write(data, 0, data.Length);
            }
        }

        private static Uri GetUri(string baseUrl, string method, string domain, string appKey, string appSecret, string accessToken, string version, string requestBody)
        {
            // Uses local time; the same timestamp string goes into both the signature and the
            // query string.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sign = GenerateSign(appKey, accessToken, appSecret, method, timestamp, version, requestBody);
            LogEx.LogInfo("Sign is:" + sign);
            // Values are concatenated without URL escaping, so they must not contain characters
            // such as "&" or spaces.
            Uri uri = new Uri(baseUrl + "/" + method + "?access_token=" + accessToken + "&app_key=" + appKey + "&method=" + method + "&timestamp=" + timestamp + "&v=" + version + "&sign=" + sign + "&LOP-DN=" + domain + "&X-UseJosAuth=true");
            // GetLeftPart(UriPartial.Path) drops the query, so the access token is not written
            // here.
            LogEx.LogInfo(string.Format("Uri is:{0}", uri.GetLeftPart(UriPartial.Path)));
            return uri;
        }

        /// <summary>
        /// Order: access_token, app_key, method, param_json, timestamp, v, wrapped by the secret at
        /// both ends. The JSON body is signed as param_json, and LOP-DN is not part of this string.
        /// </summary>
        private static string GenerateSign(string appKey, string accessToken, string appSecret, string method, string timestamp, string version, string paramJson)
        {
            string str = appSecret + "access_token" + accessToken + "app_key" + appKey + "method" + method + "param_json" + paramJson + "timestamp" + timestamp + "v" + version + appSecret;
            return SignJD(str);
        }

        private static string SignJD(string signStr)
        {
            // MD5 gives 16 bytes, and "X2" turns each into two upper-case hex digits, so the
            // result is 32 characters; for example, byte 10 becomes "0A".
            byte[] bytes = (MD5.Create()).ComputeHash(System.Text.Encoding.UTF8.GetBytes(signStr));
            StringBuilder ret = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                ret.Append(bytes[i].ToString("X2"));
            }
            return ret.ToString();
        }
        private static string GetResponse(HttpWebRequest req)
        {
            // GetResponse throws a WebException for error status codes, and SendRequest's catch
            // handles it. The body is always decoded as UTF-8, whatever charset the response
            // declares.
            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
            {
                //在这里对接收到的页面内容进行处理
                Encoding encoding = Encoding.GetEncoding("UTF-8");
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader sr = new StreamReader(stream, encoding))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
        }

        private static HttpWebRequest GetRequest(Uri uri)
        {
            // Expect100Continue = false sends the body without waiting for a 100 Continue reply.
            // KeepAlive = false closes the connection after each call.
            HttpWebRequest req = (HttpWebRequest)WebRequest.CreateDefault(uri);
            req.ServicePoint.Expect100Continue = false;
            req.Method = "POST";
            req.KeepAlive = false;
            req.Accept = "*/*";
            req.ContentType = "application/json;charset=UTF-8";
            req.Timeout = 10000;//10秒超时
            // The 10-second limit also applies to each read and write on the request and response
            // streams.
            req.ReadWriteTimeout = 10000;
            return req;
        }

        #endregion


        /// <summary>
        /// 组装额外的请求参数
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
		protected override Dictionary<string, string> BuilderBodyParam(ThreeCarrierInterfaceAPIProxy.Args args)
        {
            // Waybill body in non-print form: method plus args.Data as 360buy_param_json, signed
            // with the already computed args.Sign.
            JDCommonArgs commonArgs = GetCommonArgs(args.Common);
            return OrganizeParamDictionary(args.Common.AppKey, method, args.Common.AccessToken, args.Data, args.TS, commonArgs.v, args.Sign);
        }

        /// <summary>
        /// In print mode the JSON goes under param_json and no method key is added; otherwise
        /// method and 360buy_param_json are added. The key set is fixed, so Add never meets a
        /// duplicate.
        /// </summary>
        private Dictionary<string, string> OrganizeParamDictionary(string appKey, string method, string accessToken, string format, string timeStamp, string version, string sign, bool isPrint = false)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("app_key", appKey);
            dic.Add("access_token", accessToken);
            if (isPrint)
            {
                dic.Add("param_json", format);
            }
            else
            {
                dic.Add("method", method);
                dic.Add("360buy_param_json", format);
            }
            dic.Add("timestamp", timeStamp);
            dic.Add("v", version);
            dic.Add("sign", sign);
            return dic;
        }

        protected override ThreeCarrierInterfaceAPIProxy.HttpBaseInfo SetHttpInfo()
        {
            // The waybill request is sent by POST to the URL configured on the carrier interface.
            return new ThreeCarrierInterfaceAPIProxy.HttpBaseInfo
            {
                Url = CarrierInterface.CARRIER_INTERFACE_URL,
                Method = System.Net.Http.HttpMethod.Post
            };
        }
        /// <summary>
        /// 组装额外的请求参数(打印)
        /// </summary>
        /// <param name="args"></param>
		protected override Dictionary<string, string> BuilderPrintBodyParam(ThreeCarrierInterfaceAPIProxy.Args args)
        {
            JDCommonArgs commonArgs = GetCommonArgs(args.Common);
            // isPrint is true, so this body carries param_json and no method key.
            return OrganizeParamDictionary(args.Common.AppKey, printMethod, args.Common.AccessToken, args.Data, args.TS, commonArgs.v, args.Sign, true);
        }

        protected override void PrepareOtherPrintInfo(ThreeCarrierInterfaceAPIProxy.Args args)
        {

        }
        /// <summary>
        /// 对打印额外信息进行处理
        /// </summary>
        protected override void ConvertOtherPrintInfo(ThreeCarrierInterfaceAPIProxy.Args args)
        {
            // Stores the override in the field for later calls and points this request's HttpInfo
            // at it.
            jdPrintUrl = string.IsNullOrWhiteSpace(args.Common?.PrintUrl) ? jdPrintUrl : args.Common?.PrintUrl;
            args.HttpInfo.Url = jdPrintUrl;

            List<JDPrintRequest> printRequests = args.Data.DeserializeObject<List<JDPrintRequest>>();
            // When there is nothing to deserialize, args.Data is left exactly as it came in.
            if (printRequests == null || !printRequests.Any())
            {
                return;
            }
            foreach (var printRequest in printRequests)
            {
                string guid = CommonMethod.GenerateGUID();

                // Gives each request a new 20-character objectId: the first 8 characters plus 12
                // taken from index 20. The GUID string must be at least 32 characters long.
                printRequest.objectId = guid.Substring(0, 8) + guid.Substring(20, 12);
            }

            // GetOriginalPrintSignStr reads args.Data, so the print signature must be computed
            // after this rewrite to match the body that is sent.
            args.Data = printRequests.JsonSerializer(false);
        }
        protected override string GetOriginalPrintSignStr(ThreeCarrierInterfaceAPIProxy.Args args)
        {
            JDCommonArgs commonArgs = GetCommonArgs(args.Common);
            // Names in case-insensitive alphabetical order: access_token, app_key, LOP-DN (fixed
            // to jdcloudprint), param_json, timestamp, v, wrapped by the secret at both ends.
            return args.Common.AppSecret + "access_token" + args.Common.AccessToken + "app_key" + args.Common.AppKey + "LOP-DN" + "jdcloudprint"
                + "param_json" + args.Data + "timestamp" + args.TS + "v" + commonArgs.v + args.Common.AppSecret;
        }
        protected override string GetOriginalSignStr(ThreeCarrierInterfaceAPIProxy.Args args)
        {
            JDCommonArgs commonArgs = GetCommonArgs(args.Common);
            // 360buy_param_json comes first because digits sort before letters. The names must
            // match the keys BuilderBodyParam sends.
            return args.Common.AppSecret + "360buy_param_json" + args.Data + "access_token" + args.Common.AccessToken + "app_key" + args.Common.AppKey + "method" + method+ "timestamp" + args.TS + "v" + commonArgs.v + args.Common.AppSecret;
        }


        /// <summary>
        /// 用来解析厂家接口返回的结果
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
		protected override Result<string> ParseWebResponse(string response)
        {

            // Stores the reply in the res field as well as returning a result built from it.
            res = response.DeserializeObject<JDWaybillNoResponse>();

            // Example: statusCode 0, no error_response and waybillCodeList ["A1","A2"] give flag
            // true and data "A1". msg falls back to statusMessage when zh_desc is empty.
            Result<string> result = new Result<string>
            {
                flag = res.statusCode == 0 && (res.error_response == null || res.error_response.code== "0"),
                data = res.data?.waybillCodeList?.FirstOrDefault(),
                msg = string.IsNullOrEmpty(res.error_response?.zh_desc)? res.statusMessage : res.error_response?.zh_desc
            };
            return result;
        }

        /// <summary>
        /// Sorts keys with the default string comparer at every level. Values are kept, nested
        /// objects are sorted, and array elements are cast to JObject, so an array of numbers or
        /// strings throws InvalidCastException.
        /// </summary>
        public static SortedDictionary<string, object> KeySort(JObject obj)
        {
            var tree = new SortedDictionary<string, object>();
            foreach (var item in obj)
            {
                if (item.Value is JValue)
                {
                    tree.Add(item.Key, item.Value);
                }
                else if (item.Value is JObject)
                {
                    tree.Add(item.Key, KeySort((JObject)item.Value));
                }
                else if (item.Value is JArray)
                {
                    var values = new SortedDictionary<string, object>[item.Value.Count()];
                    for (int i = 0; i < item.Value.Count(); i++)
                        values[i] = KeySort((JObject)item.Value[i]);
                    tree.Add(item.Key, values);
                }
            }
            return tree;
        }

        /// <summary>
        /// 京东打印接口请求参数
        /// </summary>
        /// <param name="printName"></param>
        /// <param name="printTemplateUrl"></param>
        /// <param name="wayBill"></param>
        /// <param name="printInfo"></param>
        /// <returns></returns>
        protected override string BuilderRequestPrintStr(string printName, string printTemplateUrl, string wayBill,
            string printInfo)
        {
            object printResponse = printInfo.DeserializeObject<object>();
            // Wraps printInfo as the only printData entry. The key is a new GUID in "N" format,
            // which is 32 hex digits without hyphens.
            JDPrintData printData = new JDPrintData
            {
                key = Guid.NewGuid().ToString("N"),
                orderType = "PRINT",
                parameters = new parameters
                {
                    printName = printName,
                    tempUrl = printTemplateUrl,
                    printData = new List<string>
                    {
                        printInfo
                    }
                }
            };
            // Null members are left out of the JSON, so unset parameters are not sent.
            JsonSerializerSettings settings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };
            return Newtonsoft.Json.JsonConvert.SerializeObject(printData, settings);
        }

        #region 私有类

        /// <summary>
        /// v is the API version used in the waybill signatures and bodies; code is the
        /// authorization code that GetToken exchanges.
        /// </summary>
        protected class JDCommonArgs : ThreeCarrierInterfaceAPIProxy.CommonArgs
        {
            public string v { get; set; }

            public string code { get; set; }
        }
        #endregion
    }
}

/*
 * Requests waybill numbers and print data from the carrier's open API, and exchanges an
 * authorisation code for an access token. The waybill call runs through the base proxy's
 * GetWebResponse override and ParseWebResponse, which keeps the parsed reply in the res field.
 * Print builds print arguments in the base class and then posts them to the print endpoint. Both
 * calls go through the static SendRequest chain: GetUri signs the query, Send writes the body and
 * GetResponse reads the reply. The token exchange is separate: GetToken sends form parameters
 * through HttpRequestHelper, and AuthorizeToken records the result through
 * ThreeCarrierECommercePlatformAuthManager.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BusinessCore.Log;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using JD.Utils;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.BatchSendShippingOrder;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.WaybillNoConfigOption;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.TS;
using JsonConvert = Quantum.FrameWorkCore.JsonEx.JsonConvert;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 三方承运商接口 京东物流 的API端 (代码参照京东物流新接入方_快递直客_SDK接入参考_V1.2.docx文档)
    ///
    /// 1.单笔订单如果已经提供了waybillNo(运单号)信息,则可以不需要调用此接口,将该运单号与订单关联后直接进行打印操作
    /// 2.线上京东物流相关接口请求地址:https://api.jdl.cn
    /// 3.线下京东物流相关接口请求地址:https://uat-api.jdl.cn
    ///
    /// </summary>
    public class CarrierApi_JDWL : ThreeCarrierInterfaceAPIPrintProxy, IThreeCarrierECommercePlatformAuth
    {
        #region ------ fields -------
        // 京东物流获取运单号的接口
        protected string method = "/WaybillJosService/receiveOrderInfo";
        // 京东物流获取打印信息的接口
        protected string printMethod = "/PullDataService/pullData";
        // 获取token的请求
        private readonly string tokenMethod = "/oauth/token";
        // 京东物流刷新token的请求
        private readonly string refreshTokenMethod;
        /// <summary>
        /// Last parsed waybill reply, overwritten on every ParseWebResponse call on this instance.
        /// </summary>
        private JDWLWaybillNoResponse res;
        private readonly ICache cache = CacheManager.GetCache();
        /// <summary>
        /// 京东token有效期（秒）
        /// </summary>
        private const int JDWL_TOKEN_EXPIRE = 21600;
        #endregion

        #region ----- construct -----
        /// <summary>
        /// Sets the default auth and print base URLs. GetToken may replace the auth URL with
        /// args.Common.AuthUrl, and Print switches the print URL to the test host when isUat is
        /// set. The switch lasts for the rest of this instance's life.
        /// </summary>
        public CarrierApi_JDWL(IWmsWorkContext unity) : base(unity)
        {
            jdWLAuthUrl = "https://oauth.jdl.cn";
            jdWLPrintUrl = "https://api.jdl.cn";
        }
        #endregion

        #region ------ properties ------
        /// <summary>
        /// API path of the waybill request. It is used both in the request URI and in GenerateSign,
        /// so an override changes both together; CarrierApi_JDWLNew overrides it.
        /// </summary>
        protected virtual string Method
        {
            get { return method; }
        }

        /// <summary>
        /// Key names for token cache entries; subclasses may override them to keep separate
        /// entries.
        /// </summary>
        protected virtual string JDWL_ACCESSTOKEN
        {
            get
            {
                return "WAYBILLNO_JDWL_ACCESSTOKEN";
            }
        }

        protected virtual string JDWL_REFRESHTOKEN
        {
            get
            {
                return "WAYBILLNO_JDWL_REFRESHTOKEN";
            }
        }

        /// <summary>
        /// Value of the LOP-DN header and query parameter for waybill requests. It is not part of
        /// the signature that GenerateSign computes.
        /// </summary>
        protected virtual string LOPDN
        {
            get
            {
                return "express";
            }
        }

        /// <summary>
        /// Version sent with waybill requests, "2.0" when args or its Common or Version is null.
        /// Print requests always pass "2.0", and the body parameters use JDWLCommonArgs.v instead.
        /// </summary>
        protected virtual string Version
        {
            get
            {
                return args?.Common?.Version ?? "2.0";
            }
        }

        protected virtual string PRINT_LOPDN
        {
            get
            {
                return "jdcloudprint";
            }
        }

        /// <summary>
        /// Wrapped in a Lazy by Print and registered as "RESPONSE", so resResponse.WayBill is read
        /// when the replacement is used, not when Print starts.
        /// </summary>
        public override object ResponseData
        {
            get { return new { WayBill = resResponse.WayBill }; }
        }

        protected override List<string> SpecialChars => new List<string> { System.Environment.NewLine, "\\", "\n", "\t" };
        protected override WaybillPrintType PrintType => WaybillPrintType.JDWL;
        protected override string Port => "9113";

        private string jdWLAuthUrl;
        protected string jdWLPrintUrl;
        #endregion

        #region ----- behavior -----

        /// <summary>
        /// Print order matters. The RESPONSE replacement is registered before BuildPrintArgs fills
        /// PrintArgs, and the test host is chosen before the request is sent.
        /// </summary>
        public override void Print()
        {
            AddReplaceObjs("RESPONSE", new Lazy<object>(() => { return ResponseData; }));
            BuildPrintArgs();
            string printResponse = string.Empty;
            if (isUat) { jdWLPrintUrl = "https://uat-api.jdl.cn"; }
            // Signed and sent through SendRequest with the print path and the print LOP-DN. An
            // HTTP or network error is logged there and rethrown.
            printResponse = SendRequest(jdWLPrintUrl, printMethod, PRINT_LOPDN, PrintArgs.Common.AppKey, PrintArgs.Common.AppSecret
                , PrintArgs.Common.AccessToken, "2.0", PrintArgs.Data);

            LogEx.LogInfo("订单" + Request.SHIPPING_ORDER_ID + "打印接口返回数据:" + printResponse);
            // An empty or whitespace reply stops here with a BusinessException before any JSON
            // parsing.
            if (string.IsNullOrWhiteSpace(printResponse))
            {
                throw new BusinessException("获取京东物流Print结果为空");
            }
            ProcessPrintReponse(printResponse);
        }

        /// <summary>
        /// Throws when the reply does not deserialize or has no prePrintDatas. Otherwise it stores
        /// the first entry's perPrintData as the print info, which may be null if that entry lacks
        /// it.
        /// </summary>
        protected virtual void ProcessPrintReponse(string printResponse)
        {
            var jdPrintReponse = JsonConvert.DeserializeObject<JDPrintReponse>(printResponse);
            if (jdPrintReponse == null)
            {
                throw new BusinessException("获取京东物流Print序列化失败,[" + printResponse + "],请检查！");
            }

            if (jdPrintReponse.prePrintDatas == null || !jdPrintReponse.prePrintDatas.Any())
            {
                throw new BusinessException("获取京东物流Print获取打印失败,[" + printResponse + "],请检查！");
            }
            resResponse.PrintInfo = jdPrintReponse.prePrintDatas.FirstOrDefault()?.perPrintData;
            LogEx.LogInfo("订单[" + orderCache?.GetOrder()?.SHIPPING_ORDER_ID + "]京东物流打印返回信息：" + resResponse.PrintInfo);
        }

        #region overrides

        /// <summary>
        /// MD5 digest encoded as hex, the same scheme that SignJD applies directly.
        /// </summary>
        protected override Sign.Encrypt.EncryptType EncryptType => EncryptType.MD5;
        protected override Sign.Encode.EncodeType EncodeType => EncodeType.Hex;

        protected override TSType TSType => TSType.DateTime;

        /// <summary>
        /// Casts the encoder to HexEncode, so it must stay paired with EncodeType.Hex above.
        /// </summary>
        protected override void InitSign(IEncrypt encrypt, IEncode encode)
        {
            (encode as HexEncode).Type = HexType.X2; // 二进制转16进后是小写，需设置为大写
        }

        protected override CommonArgs CreateCommonArgs()
        {
            return new JDWLCommonArgs();
        }
        /// <summary>
        /// Wraps one print payload in a PRINT command with a new 32-character hyphen-free GUID as
        /// key. printInfo goes into a one-element printData list.
        /// </summary>
        protected override string BuilderRequestPrintStr(string printName, string printTemplateUrl, string wayBill, string printInfo)
        {
            JsonConvert.DeserializeObject<object>(printInfo);
            var obj = new JDPrintData
            {
                key = Guid.NewGuid().ToString("N"),// 对象id
                orderType = "PRINT",
                parameters = new parameters
                {
                    printName = printName, // 打印机名称
                    tempUrl = printTemplateUrl,// 模板URL,可空,如果传入，以此模板打印
                    printData = new List<string> { printInfo }
                }
            };
            // With NullValueHandling.Ignore, a null printTemplateUrl or printName leaves its
            // property out of the JSON entirely instead of writing null.
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            var printJson = Newtonsoft.Json.JsonConvert.SerializeObject(obj, settings);
            return printJson;
        }

        /// <summary>
        /// Returns null when args is a plain CommonArgs, so callers reading v or code rely on
        /// CreateCommonArgs having produced a JDWLCommonArgs.
        /// </summary>
        private JDWLCommonArgs GetCommonArgs(CommonArgs args)
        {
            return args as JDWLCommonArgs;
        }

        /// <summary>
        /// 京东物流授权: exchanges the authorisation code for an access token, uses it for this
        /// instance and records it on the carrier interface (CIS_UDF1, expiry in CIS_UDF2).
        /// </summary>
        public void AuthorizeToken()
        {
            // GetToken throws on an empty reply, a success=false reply, an unparsable reply or a
            // missing token. Only a non-empty token reaches args and the stored record.
            JDWLTokenReponse token = GetToken(args);
            args.Common.AccessToken = token.accessToken;
            new ThreeCarrierECommercePlatformAuthManager(unity).RecordToken(CarrierInterface, token.accessToken, token.accessExpire);
        }

        /// <summary>
        /// Sends the authorisation code, client id and secret as form fields. It parses the reply
        /// as a JSON string that itself holds JSON and returns the token object.
        /// </summary>
        private JDWLTokenReponse GetToken(Args args)
        {
            var common = GetCommonArgs(args.Common);
            JDWLTokenRequest jDWLToken = new JDWLTokenRequest
            {
                code = common.code,
                client_secret = common.AppSecret,
                client_id = common.AppKey,
            };

            var param = new Dictionary<string, string>()
            {
                {"code",common.code },
                {"client_secret",common.AppSecret },
                {"client_id",common.AppKey}

            };

            // A non-blank AuthUrl from the arguments replaces the default auth host and stays in
            // the field for later calls.
            jdWLAuthUrl = string.IsNullOrWhiteSpace(args.Common?.AuthUrl) ? jdWLAuthUrl : args.Common?.AuthUrl;
            var authResponse = GetJDWebResponse<JDWLTokenRequest>(args, param, null, jdWLAuthUrl, tokenMethod, "code_token", "application/x-www-form-urlencoded;charset=utf-8");

            JDWLTokenReponse res = null;
            if (string.IsNullOrWhiteSpace(authResponse))
            {
                throw new BusinessException(C.R("获取京东物流CodeToken结果为空"));
            }
            // First parse only detects an explicit success=false. A parse error is logged at debug
            // level and the method carries on to the unwrapping below.
            try
            {
                res = JsonConvert.DeserializeObject<JDWLTokenReponse>(authResponse);//令牌响应
            }
            catch (Exception e)
            {
                LogEx.LogDebug(e.Message);
            }
            if (res != null && !res.success)
            {
                throw new BusinessException(C.R("获取京东物流CodeToken失败,[" + authResponse + "],请检查！"));
            }
            // Treats the reply as a quoted JSON string. All backslashes are removed, then the
            // first and last characters, which must be the quotes, are cut before the second
            // parse.
            authResponse = authResponse.Replace("\\", "");
            authResponse = authResponse.Substring(1, authResponse.Length - 2);
            res = JsonConvert.DeserializeObject<JDWLTokenReponse>(authResponse);//令牌响应

            if (res == null)
            {
                throw new BusinessException(C.R("获取京东物流CodeToken序列化失败,[" + authResponse + "],请检查！"));
            }
            if (string.IsNullOrEmpty(res.accessToken))
            {
                throw new BusinessException("获取京东物流Token失败,[" + authResponse + "],请检查！");
            }

            return res;
        }

        /// <summary>
        /// Now plus the token lifetime plus one day in seconds; for 21600 that is 108000 seconds,
        /// or 30 hours ahead.
        /// </summary>
        private DateTime GetRefreshTokenExpireDate(int tokenExpires)
        {
            return DateTime.Now.AddSeconds(tokenExpires + 24 * 60 * 60);
        }

        /// <summary>
        /// Intentionally empty: this carrier needs no extra conversion of the waybill arguments.
        /// </summary>
        protected override void ConvertOtherInfo(Args args)
        {
        }
        /// <summary>
        /// 通过京东物流接口,向京东物流发送请求获取返回数据
        /// </summary>
        /// <param name="param">请求参数</param>
        /// <param name="sortModel">发送的body数据</param>
        /// <param name="postUrl">京东物流联系的URL</param>
        /// <param name="method">京东物流API名称</param>
        /// <param name="tips">标注名称，用于记录日志</param>
        /// <param name="contentType">请求头文件名称</param>
        /// <param name="isPost">true则以post请求,false则以get请求</param>
        private string GetJDWebResponse<T>(Args args, Dictionary<string, string> param, T sortModel,
            string postUrl, string method, string tips = "", string contentType = "application/x-www-form-urlencoded;charset=utf-8", bool isPost = false)
        {
            // Masks client_secret and the reply body in the log. isPost defaults to false, and the
            // request goes through HttpRequestHelper rather than SendRequest, so no signature is
            // added.
            LogEx.LogInfo("订单[" + orderCache?.GetOrder()?.SHIPPING_ORDER_ID + "]获取" + tips + "开始");
            var common = GetCommonArgs(args.Common);
            Dictionary<string, string> sPara = param;
            var postUrl_Method = postUrl + method;
            var CARRIER_INTERFACE_NAME = CarrierInterface.CARRIER_INTERFACE_NAME;
            LogEx.LogInfo(CARRIER_INTERFACE_NAME + "接口地址:" + postUrl_Method);
            StringBuilder stringBuilder = new StringBuilder();
            foreach (var dic in sPara)
            {
                stringBuilder.Append(dic.Key + "=" + (dic.Key == "client_secret" ? "***" : dic.Value) + ",");
            }
            LogEx.LogInfo(CARRIER_INTERFACE_NAME + "接口地址:【" + postUrl_Method + "】接口参数:【" + stringBuilder.ToString() + "】");

            string xmlBody = HttpRequestHelper.GetWebResponse(postUrl_Method, sPara, isPost, args.HttpInfo.NeedEncodeURI, contentType);
            LogEx.LogInfo(CARRIER_INTERFACE_NAME + "接口返回数据:***");
            LogEx.LogInfo("订单[" + orderCache?.GetOrder()?.SHIPPING_ORDER_ID + "]获取" + tips + "结束");
            return xmlBody;
        }

        /// <summary>
        /// Builds the encryptor and encoder from EncryptType and EncodeType, applies InitSign, and
        /// returns the encoded digest of the input.
        /// </summary>
        private string Sign(string originalStr)
        {
            var encrypt = SignBuilder.CreateEncrypt(EncryptType);
            var encode = SignBuilder.CreateEncode(EncodeType);
            InitSign(encrypt, encode);

            return encode.Encode(encrypt.Encrypt(originalStr));
        }

        /// <summary>
        /// Uses this.Method and JDWLCommonArgs.v, with args.Sign as computed by the base proxy from
        /// GetOriginalSignStr.
        /// </summary>
        protected override Dictionary<string, string> BuilderBodyParam(Args args)
        {
            var common = GetCommonArgs(args.Common);
            return OrganizeParamDictionary(args.Common.AppKey, this.Method, args.Common.AccessToken, args.Data, args.TS, common.v, args.Sign);
        }

        /// <summary>
        /// Collects the seven signed request fields. When isPrint is true, method is left out and
        /// six entries remain.
        /// </summary>
        private Dictionary<string, string> OrganizeParamDictionary(string appKey, string method, string accessToken, string format, string timeStamp, string version, string sign, bool isPrint = false)
        {
            var param = new Dictionary<string, string>();
            param.Add("app_key", appKey);
            param.Add("access_token", accessToken);
            if (!isPrint) { param.Add("method", method); }
            param.Add("param_json", format);
            param.Add("timestamp", timeStamp);
            param.Add("v", version);
            param.Add("sign", sign);
            return param;
        }

        /// <summary>
        /// Uses an empty URL when the interface URL is null. The LOP-DN header takes the virtual
        /// LOPDN, so subclasses change it there.
        /// </summary>
        protected override HttpBaseInfo SetHttpInfo()
        {
            return new HttpBaseInfo
            {
                Url = CarrierInterface.CARRIER_INTERFACE_URL ?? "",
                Method = HttpMethod.Post,
                HeaderDic = new Dictionary<string, object> { { "LOP-DN", LOPDN } },
                ContentType = "application/json;charset=UTF-8"
            };
        }

        protected override Dictionary<string, string> BuilderPrintBodyParam(Args args)
        {
            var common = GetCommonArgs(args.Common);
            return OrganizeParamDictionary(args.Common.AppKey, printMethod, args.Common.AccessToken, args.Data, args.TS, common.v, args.Sign, true);
        }

        protected override void PrepareOtherPrintInfo(Args args)
        {
        }
        /// <summary>
        /// Replaces each print request's objectId with a 20-character id made from characters 0–7
        /// and 20–31 of a new GUID string, so that string needs at least 32 characters. A null or
        /// empty list leaves args.Data unchanged.
        /// </summary>
        protected override void ConvertOtherPrintInfo(Args args)
        {
            var printJson = args.Data;
            var list = JsonConvert.DeserializeObject<List<JDPrintRequest>>(printJson);
            if (list == null || !list.Any()) { return; }

            foreach (var model in list)
            {
                var guid = CommonMethod.GenerateGUID();
                model.objectId = guid.Substring(0, 8) + guid.Substring(20, 12);//对象id
            }
            args.Data = JsonConvert.JsonSerializer(list, false);

        }
        /// <summary>
        /// Same layout as GetOriginalSignStr, except that LOP-DN and the domain take the place of
        /// method and the domain is always "jdcloudprint".
        /// </summary>
        protected override string GetOriginalPrintSignStr(Args args)
        {
            return GetSignStr(args, "jdcloudprint");
        }
        private string GetSignStr(Args args, string domain)
        {
            var common = GetCommonArgs(args.Common);
            return args.Common.AppSecret +
                "access_token" + args.Common.AccessToken +
                "app_key" + args.Common.AppKey +
                "LOP-DN" + domain +
                "param_json" + args.Data +
                "timestamp" + args.TS +
                "v" + common.v +
                "" + args.Common.AppSecret;
        }

        /// <summary>
        /// Concatenates secret, key/value pairs in fixed order, then the secret again. For example
        /// secret S, token T, key K, method /m, data {}, timestamp ts and v 2.0 give
        /// "Saccess_tokenTapp_keyKmethod/mparam_json{}timestamptsv2.0S". SendRequest computes its
        /// own signature and does not read args.Sign.
        /// </summary>
        protected override string GetOriginalSignStr(Args args)
        {
            var common = GetCommonArgs(args.Common);
            return args.Common.AppSecret +
                "access_token" + args.Common.AccessToken +
                "app_key" + args.Common.AppKey +
                "method" + this.Method +
                "param_json" + args.Data +
                "timestamp" + args.TS +
                "v" + common.v +
                "" + args.Common.AppSecret;
        }

        /// <summary>
        /// Succeeds only when resultCode is 100 and error_response is absent or has code "0". The
        /// message prefers the Chinese error description and otherwise uses resultMessage.
        /// </summary>
        protected override Result<string> ParseWebResponse(string response)
        {
            res = JsonConvert.DeserializeObject<JDWLWaybillNoResponse>(response);

            return new Result<string>()
            {
                flag = res.resultCode == 100 && (res.error_response == null || res.error_response.code == "0"),
                data = res.deliveryId,
                msg = string.IsNullOrEmpty(res.error_response?.zh_desc) ? res.resultMessage : res.error_response?.zh_desc
            };
        }

        /// <summary>
        /// Logs the URL and body parameters, then sends args.Data to args.HttpInfo.Url plus Method
        /// with LOPDN and Version. A failed parse result becomes a BusinessException carrying its
        /// message; on success the waybill number is returned.
        /// </summary>
        protected override string GetWebResponse(Args args, Dictionary<string, string> bodyParam, string url = "")
        {
            var CARRIER_INTERFACE_NAME = CarrierInterface.CARRIER_INTERFACE_NAME;
            url = string.IsNullOrEmpty(url) ? args.HttpInfo.Url : url;
            LogEx.LogInfo(CARRIER_INTERFACE_NAME + "接口地址:" + url);
            StringBuilder stringBuilder = new StringBuilder();
            foreach (var dic in bodyParam)
            {
                stringBuilder.Append(dic.Key + "=" + dic.Value + ",");
            }
            LogEx.LogInfo(CARRIER_INTERFACE_NAME + "接口参数:" + stringBuilder.ToString());

            var xmlBody = string.Empty;
            xmlBody = SendRequest(args.HttpInfo.Url, Method, LOPDN, args.Common.AppKey, args.Common.AppSecret
            , args.Common.AccessToken, Version, args.Data);
            LogEx.LogInfo(CARRIER_INTERFACE_NAME + "接口返回数据:" + xmlBody);
            var result = ParseWebResponse(xmlBody);
            if (!result.flag)
            {
                throw new BusinessException(result.msg);
            }
            return result.data;
        }
        #endregion

        #region private mehtods
        /// <summary>
        /// Builds the signed URI, POSTs requestBody as the JSON body and returns the reply text. A
        /// non-success HTTP status surfaces as a WebException from GetResponse, which is logged
        /// here and rethrown.
        /// </summary>
        public static string SendRequest(string baseUrl, string method, string domain, string appKey, string appSecret, string accessToken, string version, string requestBody)
        {
            HttpWebRequest request = GetRequest(GetUri(baseUrl, method, domain, appKey, appSecret, accessToken, version, requestBody));
            try
            {
                Send(requestBody, request);
                return GetResponse(request);
            }
            catch (Exception e)
            {
                LogEx.LogInfo("Error occur when send request,Message is " + e.Message);
                throw;

            }
        }

        private static void Send(string requestBody, HttpWebRequest req)
        {
            // send request body
            using (Stream reqStream = req.GetRequestStream())
            {
                // Writes the body as UTF-8 bytes, the same text that was signed as param_json.
                byte[] entityBytes = Encoding.GetEncoding("UTF-8").GetBytes(requestBody);
                reqStream.Write(entityBytes, 0, entityBytes.Length);
            }
        }

        /// <summary>
        /// The timestamp is local time in "yyyy-MM-dd HH:mm:ss" form and is used both in the
        /// signature and in the query. Query values are inserted as they are, without extra
        /// encoding by this method.
        /// </summary>
        private static Uri GetUri(string baseUrl, string method, string domain, string appKey, string appSecret, string accessToken, string version, string requestBody)
        {
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var sign = GenerateSign(appKey, accessToken, appSecret, method, timestamp, version, requestBody);
            LogEx.LogInfo("Sign is:" + sign);
            var uri = new Uri($"{baseUrl}{method}?access_token={accessToken}&app_key={appKey}&method={method}&timestamp={timestamp}&v={version}&sign={sign}&LOP-DN={domain}");
            LogEx.LogInfo(string.Format("Uri is:{0}", uri));
            return uri;
        }

        /// <summary>
        /// Same field order as GetOriginalSignStr, but with the method argument and the freshly
        /// built timestamp and version.
        /// </summary>
        private static string GenerateSign(string appKey, string accessToken, string appSecret, string method, string timestamp, string version, string paramJson)
        {
            var signStr = appSecret +
                "access_token" + accessToken +
                "app_key" + appKey +
                "method" + method +
                "param_json" + paramJson +
                "timestamp" + timestamp +
                "v" + version + appSecret;
            return SignJD(signStr);
        }

        /// <summary>
        /// MD5 over the UTF-8 bytes, written as 32 uppercase hex characters.
        /// </summary>
        private static string SignJD(string signStr)
        {
            var signContent = Encoding.UTF8.GetBytes(signStr);
            var signByte = MD5.Create().ComputeHash(signContent);

            var sb = new StringBuilder();
            for (int i = 0; i < signByte.Length; i++)
            {
                sb.Append(signByte[i].ToString("X2"));//大写
            }

            return sb.ToString();
        }

        private static string GetResponse(HttpWebRequest req)
        {
            // Disposes the response, stream and reader in order and decodes the body as UTF-8.
            using (var response = (HttpWebResponse)req.GetResponse())
            {
                Encoding encoding = Encoding.GetEncoding("UTF-8");

                using (Stream streamReceive = response.GetResponseStream())
                {
                    using (StreamReader streamReader = new StreamReader(streamReceive, encoding))
                    {

                        return streamReader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Single-use POST with a JSON content type and no 100-continue handshake. Both the connect
        /// and read/write timeouts are 10 seconds.
        /// </summary>
        private static HttpWebRequest GetRequest(Uri uri)
        {
            var req = (HttpWebRequest)WebRequest.CreateDefault(uri);
            req.ServicePoint.Expect100Continue = false;
            req.Method = "POST";
            req.KeepAlive = false;
            req.Accept = "*/*";
            req.ContentType = "application/json;charset=UTF-8";
            req.Timeout = 10000;
            req.ReadWriteTimeout = 10000;
            return req;
        }
        #endregion

        /// <summary>
        /// v feeds the body parameters and sign strings; code is the authorisation code that
        /// GetToken exchanges.
        /// </summary>
        protected class JDWLCommonArgs : CommonArgs
        {
            /// <summary>
            /// 版本号
            /// </summary>
            /// <value></value>
            public string v { get; set; }
            /// <summary>
            /// 商家授权码
            /// </summary>
            public string code { get; set; }
        }
        #endregion
    }

    /// <summary>
    /// Token request fields; GetToken builds one but sends the same values as a form dictionary.
    /// </summary>
    public class JDWLTokenRequest
    {
        /// <summary>
        /// 商家授权码
        /// </summary>
        /// <value></value>
        public string code { get; set; }
        public string client_secret { get; set; }
        public string client_id { get; set; }
    }

    /// <summary>
    /// 京东物流获取Token的json
    /// </summary>
    public class JDWLTokenReponse
    {
        public bool success { get; set; }
        public string msg { get; set; }
        /// <summary>
        /// GetToken and AuthorizeToken read success, accessToken and accessExpire; the other fields
        /// are only carried.
        /// </summary>
        public DateTime? accessExpire { get; set; }
        public string accessToken { get; set; }
        public string clientId { get; set; }
        public string code { get; set; }
        public DateTime? refreshExpire { get; set; }
        public string refreshToken { get; set; }
        public string sellerId { get; set; }
    }

    /// <summary>
    /// Fields of a waybill request body; the comments on each field give the carrier's accepted
    /// values.
    /// </summary>
    public class JDWLWaybillNoRequest
    {
        /// <summary>
        /// appKey
        /// </summary>
        /// <value></value>
        public string appKey { get; set; }
        /// <summary>
        /// 销售平台
        /// </summary>
        /// <value></value>
        public string salePlat { get; set; }
        /// <summary>
        /// 月结编码
        /// </summary>
        /// <value></value>
        public string customerCode { get; set; }
        /// <summary>
        /// 订单号
        /// </summary>
        /// <value></value>
        public string orderId { get; set; }
        /// <summary>
        /// 其它承运商的订单号
        /// </summary>
        /// <value></value>
        public string thrOrderId { get; set; }

        /// <summary>
        /// 发件人姓名
        /// </summary>
        public string senderName { get; set; }
        /// <summary>
        /// 详细地址
        /// </summary>
        public string senderAddress { get; set; }
        /// <summary>
        /// 发件人联系方式
        /// </summary>
        public string senderTel { get; set; }
        /// <summary>
        /// 条件必选[固话或手机必选一个]手机
        /// </summary>
        public string senderMobile { get; set; }
        /// <summary>
        ///  收件人姓名
        /// </summary>
        public string receiveName { get; set; }
        /// <summary>
        ///  详细地址
        /// </summary>
        public string receiveAddress { get; set; }
        /// <summary>
        ///  收件人联系方式
        /// </summary>
        public string receiveTel { get; set; }
        /// <summary>
        /// 条件必选[固话或手机必选一个];手机
        /// </summary>
        public string receiveMobile { get; set; }
        /// <summary>
        /// 上门取件方式：不传就不上门，NOW：上门取件
        /// </summary>
        public string pickMethod { get; set; }
        /// <summary>
        /// 包裹数
        /// </summary>
        public string packageCount { get; set; }
        /// <summary>
        /// 货物总重量
        /// </summary>
        public decimal weight { get; set; }
        /// <summary>
        /// 货物体积-长:CM；[如果传入了尺寸信息则，体积信息必传]
        /// </summary>
        public decimal? vloumLong { get; set; }
        /// <summary>
        /// 货物体积-宽:CM；[如果传入了尺寸信息则，体积信息必传]
        /// </summary>
        public decimal? vloumWidth { get; set; }
        /// <summary>
        /// 货物体积-高:CM；[如果传入了尺寸信息则，体积信息必传]
        /// </summary>
        public decimal? vloumHeight { get; set; }
        /// <summary>
        ///  货物体积-其他:cm³；[如果传入了尺寸信息则，体积信息必传]
        /// </summary>
        public decimal vloumn { get; set; }
        public string description { get; set; }
        /// <summary>
        /// 订单商品的境内实际销售金额,单位为元
        /// </summary>
        public decimal? goodsMoney { get; set; }
        /// <summary>
        /// 代收货款:0:不需要代收贷款，1：需要；默认不需要
        /// </summary>
        public int? collectionValue { get; set; }
        /// <summary>
        /// 代收货款金额
        /// </summary>
        /// <value></value>
        public decimal? collectionMoney { get; set; }
        /// <summary>
        /// 保价服务:0:不需要保价，1：需要；默认0
        /// </summary>
        public int? guaranteeValue { get; set; }
        /// <summary>
        /// 保价金额
        /// </summary>
        public decimal? guaranteeValueAmount { get; set; }
        /// <summary>
        /// 签单返回:0：不需要，1：需要；如果订单没有签单返回服务此字段传0或者不传都会免费开启，开启了按照标准计费规则收费
        /// </summary>
        public int? signReturn { get; set; }
        /// <summary>
        /// 时效 1:特惠，4:特快，5：特准
        /// </summary>
        /// <value></value>
        public int? aging { get; set; }
        /// <summary>
        /// 运输方式:3：航空件，4：汽运包裹；默认汽运包裹
        /// </summary>
        public int? transType { get; set; }
        /// <summary>
        /// 寄件时间：格式：yyyy-MM-dd HH:mm:ss
        /// </summary>
        public string orderSendTime { get; set; }
        /// <summary>
        ///  物品类型:1：文件，2：票证，3：物品，4：药品；默认物品
        /// </summary>
        public int? goodsType { get; set; }
        /// <summary>
        /// 寄件仓库代码[如果不传寄件时间,仓库代码不是非常必选的,如果有传寄件时间则仓库代码是必选的]
        /// </summary>
        public string warehouseCode { get; set; }
        public string remark { get; set; }
        public string addedService { get; set; }

        /// <summary>
        /// 预约时间开始
        /// </summary>
        public DateTime? shipmentStartTime { get; set; }

        /// <summary>
        /// 预约时间结束
        /// </summary>
        public DateTime? shipmentEndTime { get; set; }

        /// <summary>
        /// 商品详情
        /// </summary>
        public List<ProductDetailDto> goodsDtoList { get; set; }

        /// <summary>
        /// 上门取件时间(格式：2019-01-01 17:30:30)
        /// CODO.京东物流 必填
        /// </summary>
        public DateTime? pickUpStartTime { get; set; }

        /// <summary>
        /// 上门取件结束时间(格式：2019-01-01 17:30:30)
        /// CODO.京东物流 必填
        /// </summary>
        public DateTime? pickUpEndTime { get; set; }

        /// <summary>
        /// 寄件方企业
        /// CODO.京东物流 选填
        /// </summary>
        public string senderCompany { get; set; }

        /// <summary>
        /// 收件方企业
        /// CODO.京东物流 选填
        /// </summary>
        public string receiveCompany { get; set; }

        /// <summary>
        /// 承诺时效类型 0：次日达；1：隔日达；2：大件特快 (当运输方式"transType"=3时用于指定航空件等级。 0:标准航空-次日达,1:标准航空-隔日达,2:航空大件-24小时送达。)
        /// CODO.京东物流 必填
        /// </summary>
        public int promiseTimeType { get; set; }

        /// <summary>
        /// 附件图片 外链
        /// </summary>
        public string fileUrl { get; set; }
        /// <summary>
        /// 销售渠道
        /// </summary>
        public string salesChannel { get; set; }
    }
    /// <summary>
    /// One goods line in a waybill request's goodsDtoList.
    /// </summary>
    public class ProductDetailDto
    {
        /// <summary>
        /// 商品id
        /// </summary>
        public string productId { get; set; }

        /// <summary>
        /// sn编码
        /// </summary>
        public string snCode { get; set; }

        /// <summary>
        /// 商品名称(传入中文字符串)
        /// </summary>
        public string productName { get; set; }

        /// <summary>
        /// 商品件数
        /// </summary>
        public int? productCount { get; set; }

        /// <summary>
        /// 序列号(传入中文字符串)
        /// </summary>
        public string serialNo { get; set; }
        /// <summary>
        /// 是否SN商品,取值为0或1
        /// 0-非sn商品
        /// 1- sn商品
        /// </summary>
        public int? snManage { get; set; }
    }
    /// <summary>
    /// Waybill reply read by ParseWebResponse: resultCode 100 and error_response decide success,
    /// and deliveryId is the waybill number.
    /// </summary>
    public class JDWLWaybillNoResponse
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public jd_error_response error_response { get; set; }

        /// <summary>
        /// 结果代码
        /// </summary>
        /// <value></value>
        public int resultCode { get; set; }
        /// <summary>
        /// 结果信息
        /// </summary>
        /// <value></value>
        public string resultMessage { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        /// <value></value>
        public string deliveryId { get; set; }
        /// <summary>
        /// 预分拣信息
        /// </summary>
        /// <value></value>
        public PreSortResult preSortResult { get; set; }

        /// <summary>
        /// 承诺时效类型
        /// </summary>
        public int? promiseTimeType { get; set; }

        /// <summary>
        /// 运输方式
        /// </summary>
        public int? transType { get; set; }

        public bool needRetry { get; set; }
        public string salesThrOrderId { get; set; }
    }
}

/*
 * Obtains waybill numbers, print data and print templates from a carrier open platform for the
 * interfaces identified as "JDKD" and "JDKY", plugging into the base print proxy through
 * overrides. On the waybill path, BuildData fills the order template's placeholders,
 * GetOriginalSignStr and BuilderBodyParam produce the signed parameters, and ParseWebResponse
 * turns the reply into a Result and stores the waybill code in a field. Print later reads that
 * stored code, falling back to Request.WayBillNo, posts the print payload through the static
 * SendRequest chain (which signs with uppercase hex MD5 and puts the signature in the query
 * string), then loads template info cached per warehouse and interface. AuthorizeToken separately
 * exchanges an authorisation code for an access token through a form-encoded call.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Security.Cryptography;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using SCM.WMS7.Service.ThreeCarrierInterface.TS;
using System.Text.RegularExpressions;
using System.Net.Http;
using Quantum.Framework;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// Keeps per-call state in mutable fields (method, waybillCode and both base URLs), so values
    /// set while handling one order remain on the instance for any later call.
    /// </summary>
    public class CarrierApi_JDKD : ThreeCarrierInterfaceAPIPrintProxy, IThreeCarrierECommercePlatformAuth
    {
        /// <summary>
        /// Holds the JDKD create path until BuilderBodyParam switches it for JDKY;
        /// GetOriginalSignStr signs with whichever value is current when it runs.
        /// </summary>
        private string method;
        private readonly string printMethod;

        private readonly string tokenMethod;
        private readonly string printTemplateMethod;
        private readonly string refreshTokenMethod;
        private JDWLWaybillNoResponse res;
        /// <summary>
        /// Obtained once in the constructor and used only to hold serialized print template info.
        /// </summary>
        private readonly ICache cache;
        const string JDWL_ACCESSTOKEN = "WAYBILLNO_JDKDORKY_ACCESSTOKEN";
        const string JDKY_REFRESHTOKEN = "WAYBILLNO_JDKYORKY_REFRESHTOKEN";
        /// <summary>
        /// Suffix of the template cache key; PullPrintTemplateInfo prefixes it with the warehouse
        /// GID and the interface ID.
        /// </summary>
        const string JDKD_TEMPLATEINFO = "WAYBILLNO_JDKDORKY_TEMPLATEINFO";
        /// <summary>
        /// Default base URLs; GetToken and Print overwrite them from AuthUrl and PrintUrl when
        /// those are non-blank, and the override then stays on the instance.
        /// </summary>
        private string jdWLAuthUrl;
        private string jdWLPrintUrl;
        /// <summary>
        /// Written by ParseWebResponse or JDKYResponse from the creation reply and read by Print to
        /// fill the print payload.
        /// </summary>
        private string waybillCode;

        public override object ResponseData
        {
            // Registered lazily under "RESPONSE" in Print, so resResponse is read only when the
            // base resolves that object.
            get { return new { waybillNo = this.resResponse.WayBill }; }
        }

        protected override List<string> SpecialChars
        {
            get
            {
                return new List<string> { Environment.NewLine, "\\", "\n", "\t" };
            }
        }

        protected override EncryptType EncryptType
        {
            get
            {
                // Together with EncodeType.Hex and TSType.DateTime, this selects MD5 with hex
                // output and a date-time timestamp for the base signer, the same algorithm SignJD
                // applies on the print path.
                return EncryptType.MD5;
            }
        }

        protected override EncodeType EncodeType
        {
            get
            {
                return EncodeType.Hex;
            }
        }

        protected override TSType TSType
        {
            get
            {
                return TSType.DateTime;
            }
        }

        public CarrierApi_JDKD(IWmsWorkContext unity)
            : base(unity)
        {   
          
            // The paths start with "/", so they are joined to base URLs that carry no trailing
            // slash.
            tokenMethod = "/oauth/token"; 
            jdWLAuthUrl = "https://oauth.jdl.cn";
            jdWLPrintUrl = "https://api.jdl.cn";
            method = "/ecap/v1/orders/create";
            printMethod = "/PullDataService/pullData";
            printTemplateMethod = "/cloud/print/getTemplates";
            cache = CacheManager.GetCache();
        }

        /// <summary>
        /// 京东快递授权: exchanges the authorisation code for an access token, uses it for this
        /// instance and records it on the carrier interface (CIS_UDF1, expiry in CIS_UDF2).
        /// </summary>
        public void AuthorizeToken()
        {
            // Relies on the base args already holding the code, key and secret; the new token is
            // also written into args.Common so later calls on this instance use it.
            JDWLTokenReponse token = GetToken(args);
            args.Common.AccessToken = token.accessToken;
            new ThreeCarrierECommercePlatformAuthManager(unity).RecordToken(CarrierInterface, token.accessToken, token.accessExpire);
        }

        /// <summary>
        /// 获取京东token
        /// </summary>
        /// <returns></returns>
        private JDWLTokenReponse GetToken(Args args)
        {
            JDWLCommonArgs commonArgs = this.GetCommonArgs(args.Common);
            Dictionary<string, string> param = new Dictionary<string, string>();
            // Accepts the code under either property: the mapped Code first, otherwise the
            // lowercase code declared on JDWLCommonArgs.
            param.Add("code", string.IsNullOrEmpty(commonArgs.Code) ? commonArgs.code : commonArgs.Code);
            param.Add("client_secret", commonArgs.AppSecret);
            param.Add("client_id", commonArgs.AppKey);
            jdWLAuthUrl = string.IsNullOrWhiteSpace(args.Common?.AuthUrl) ? jdWLAuthUrl : args.Common?.AuthUrl;

            // Form-encoded call through GetJDWebResponse; the generic argument only fixes T, since
            // sortModel is passed as null.
            string response = this.GetJDWebResponse<JDWLTokenRequest>(args, param, null, jdWLAuthUrl, tokenMethod, "code_token", "application/x-www-form-urlencoded;charset=utf-8");
            JDWLTokenReponse result = null;
            if (string.IsNullOrWhiteSpace(response))
            {
                throw new BusinessException(C.R("获取京东快递/快运CodeToken结果为空"));
            }
            try
            {
                // The reply is handled as a quoted JSON string: the outer quotes are dropped and
                // escapes undone, e.g. "{\"accessToken\":\"t\"}" becomes {"accessToken":"t"}.
                response = Regex.Unescape(RemoveFirstAndLastCharacter(response));
                result = response.DeserializeObject<JDWLTokenReponse>();
                // success is set locally, and only when an access token came back.
                if (result != null && !string.IsNullOrEmpty(result.accessToken))
                {
                    result.success = true;
                }
            }
            catch (Exception ex)
            {
                // A parse failure is only logged; result may still be null, in which case the
                // check below is skipped and the second parse decides.
                LogEx.LogDebug(ex.Message);
            }
            if (result != null && !result.success)
            {
                throw new BusinessException(C.R("获取京东快递/快运CodeToken失败,[" + response + "],请检查！"));
            }
            // Parses the unescaped text a second time; invalid JSON makes JsonConvert throw here,
            // and a null result or missing token is rejected below.
            result = JsonConvert.DeserializeObject<JDWLTokenReponse>(response);
            if (result == null)
            {
                throw new BusinessException(C.R("获取京东快递/快运CodeToken序列化失败,[" + response + "],请检查！"));
            }
            if (string.IsNullOrEmpty(result.accessToken))
            {
                throw new BusinessException("获取京东快递/快运Token失败,[" + response + "],请检查！");
            }

            return result;
        }

        /// <summary>
        /// Returns "" for null, empty or text of two characters or fewer; otherwise drops one
        /// character from each end, e.g. "abc" gives "b".
        /// </summary>
        private string RemoveFirstAndLastCharacter(string input)
        {
            if (string.IsNullOrEmpty(input) || input.Length <= 2)
            {
                return "";
            }

            // 去掉最后一个字符
            input = input.Substring(0, input.Length - 1);
            // 去掉第一个字符
            return input.Substring(1);
        }

        /// <summary>
        /// 为报文进行类型转换
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private JDWLCommonArgs GetCommonArgs(CommonArgs args)
        {
            // Builds a new JDWLCommonArgs on every call by copying CommonArgs through
            // AutoMapper.Extend, so callers can read v and code alongside the inherited fields.
            JDWLCommonArgs result = new JDWLCommonArgs();
            SCM.WMS7.DTO.AutoMapper.Extend<JDWLCommonArgs, CommonArgs>(result, args);
            return result;
        }

        /// <summary>
        /// 获取Http基本信息
        /// </summary>
        /// <returns></returns>
        protected override HttpBaseInfo SetHttpInfo()
        {
            // Describes the waybill request: a JSON POST to the configured interface URL ("" when
            // unset) with the LOP-DN header fixed to "express"; the print path instead sends its
            // domain as a query parameter.
            return new HttpBaseInfo
            {
                Url = CarrierInterface.CARRIER_INTERFACE_URL ?? "",
                Method = HttpMethod.Post,
                HeaderDic = new Dictionary<string, object> { { "LOP-DN", "express" } },
                ContentType = "application/json;charset=UTF-8"
            };
        }

        private string GetJDWebResponse<T>(Args args, Dictionary<string, string> param, T sortModel, string postUrl, string method, string tips = "", string contentType = "application/x-www-form-urlencoded;charset=utf-8", bool isPost = false)
        {
            // Logs start and end around one HttpRequestHelper call, tagged with the shipping order
            // ID when the order cache has one.
            LogEx.LogInfo("订单[" + orderCache?.GetOrder()?.SHIPPING_ORDER_ID + "]获取" + tips + "开始");
            CommonArgs common = args.Common;
            var JDWLCommonArgs = GetCommonArgs(common);

            Dictionary<string, string> postPara = param;
            // Plain concatenation of base URL and path, e.g. base + "/oauth/token".
            var operation = postUrl + method;
            var carrierName = CarrierInterface.CARRIER_INTERFACE_NAME;
            LogEx.LogInfo(carrierName + "接口地址:" + operation);

            System.Text.StringBuilder requestDataBuffer = new System.Text.StringBuilder();
            foreach (var i in postPara)
            {
                // Each pair is logged as key=value, with the secret masked, e.g.
                // "code=c1,client_secret=***,client_id=k1,".
                requestDataBuffer.Append(i.Key + "=" + (i.Key == "client_secret" ? "***" : i.Value) + ",");
            }
            LogEx.LogInfo(carrierName + "接口地址:【" + operation + "】接口参数:【" + requestDataBuffer.ToString() + "】");
            // isPost defaults to false and the token call does not override it; NeedEncodeURI
            // comes from the base args.
            var responseData = HttpRequestHelper.GetWebResponse(operation, postPara, isPost, args.HttpInfo.NeedEncodeURI, contentType);
            // The response body is kept out of the log.
            LogEx.LogInfo(carrierName + "接口返回数据:***");
            LogEx.LogInfo("订单[" + orderCache?.GetOrder()?.SHIPPING_ORDER_ID + "]获取" + tips + "结束");
            return responseData;
        }

        protected override void ConvertOtherPrintInfo(Args args)
        {
            // A null or empty request list leaves args.Data as it was.
            List<JDPrintRequest> reqs = args.Data.DeserializeObject<List<JDPrintRequest>>();
            if (reqs == null || !reqs.Any())
            {
                return;
            }
            foreach (JDPrintRequest printRequest in reqs)
            {
                var strGuid = CommonMethod.GenerateGUID(); ;
                // Takes 8 characters from the start and 12 from position 20, a 20-character id;
                // GenerateGUID must return at least 32 characters or Substring throws.
                printRequest.objectId = strGuid.Substring(0, 8) + strGuid.Substring(20, 12);
            }
            args.Data = reqs.JsonSerializer();
        }

        protected override string GetOriginalPrintSignStr(Args args)
        {
            // The print sign puts "LOP-DN" plus the domain where the waybill sign has "method"
            // plus the path.
            return GetSignStr(args, "jdcloudprint");
        }

        private string GetSignStr(Args args, string domain)
        {
            JDWLCommonArgs commonArgs = this.GetCommonArgs(args.Common);
            // Layout is secret, then key/value pairs in alphabetical key order, then secret again,
            // e.g. secret S, token T, key K, domain D, data P, time X, v 2.0 gives
            // "Saccess_tokenTapp_keyKLOP-DNDparam_jsonPtimestampXv2.0S".
            return args.Common.AppSecret + "access_token" + args.Common.AccessToken + "app_key"
                            + args.Common.AppKey + "LOP-DN" + domain + "param_json" + args.Data + "timestamp" + args.TS + "v"
                             + commonArgs.v + args.Common.AppSecret;
        }

        protected override Dictionary<string, string> BuilderPrintBodyParam(Args args)
        {
            JDWLCommonArgs commonArgs = this.GetCommonArgs(args.Common);
            // isPrint is true, so the method key is left out of the print parameters.
            return this.OrganizeParamDictionary(args.Common.AppKey, printMethod, args.Common.AccessToken,
                args.Data, args.TS, commonArgs.v, args.Sign, true);
        }

        public override void Print()
        {
            // Registered before the print args are built so templates can reference RESPONSE.
            AddReplaceObjs("RESPONSE", new Lazy<object>(() =>
             {
                 return this.ResponseData;
             }));
            BuildPrintArgs();

            var result = string.Empty;
            // Prefers the code parsed from the creation reply; Request.WayBillNo is used only
            // while that field is empty.
            waybillCode = string.IsNullOrEmpty(waybillCode) ? this.Request.WayBillNo : waybillCode;
            // Fills the template placeholders as spelt there; "N" yields a fresh 32-digit hex GUID
            // without hyphens on each call.
            this.PrintArgs.Data = PrintArgs.Data.Replace("#WayllByNo", this.waybillCode).Replace("#GUID", Guid.NewGuid().ToString("N"));
            // Reads PrintUrl from the base args, not from PrintArgs.
            jdWLPrintUrl = string.IsNullOrWhiteSpace(args.Common?.PrintUrl) ? jdWLPrintUrl : args.Common?.PrintUrl;
            // The static chain computes its own signature with version "2.0", independent of
            // PrintArgs.Sign.
            result = SendRequest(jdWLPrintUrl, printMethod, "jdcloudprint", this.PrintArgs.Common.AppKey,
              this.PrintArgs.Common.AppSecret, this.PrintArgs.Common.AccessToken, "2.0", this.PrintArgs.Data);
            LogEx.LogInfo("订单" + this.Request.SHIPPING_ORDER_ID + "打印接口返回数据:" + result);
            if (string.IsNullOrWhiteSpace(result))
            {
                throw new BusinessException("获取京东快递or快运Print结果为空");
            }
            JDPrintReponse response = JsonConvert.DeserializeObject<JDPrintReponse>(result);
            if (response == null)
            {
                throw new BusinessException("获取京东快递or快运Print序列化失败,[" + result + "],请检查！");
            }
            if (response.prePrintDatas == null || !response.prePrintDatas.Any())
            {
                throw new BusinessException("获取京东快递or快运Print获取打印失败,[" + result + "],请检查！");
            }
            // By default PrintInfo is the whole prePrintDatas list re-serialized.
            this.resResponse.PrintInfo = response.prePrintDatas.JsonSerializer();

            //京东快运需要取打印数据中的1打印
            if (!string.IsNullOrWhiteSpace(args.Common?.IsProcessPrintInfo))
            {
                // Only the exact value "Y" narrows PrintInfo to the first entry's perPrintData;
                // any other non-blank value keeps the full list.
                if (args.Common?.IsProcessPrintInfo == "Y")
                {
                    this.resResponse.PrintInfo = response.prePrintDatas.FirstOrDefault()?.perPrintData;
                }
            }
            LogEx.LogInfo("订单[" + orderCache?.GetOrder()?.SHIPPING_ORDER_ID + "]京东快递or快运打印返回信息：" + response.JsonSerializer());
            // Runs after PrintInfo is set, so a template failure throws with the print data
            // already stored on resResponse.
            this.PullPrintTemplateInfo();
        }
        /// <summary>
        /// 获取打印模板信息
        /// </summary>
        private void PullPrintTemplateInfo()
        {
            // C# turns a null part into "", e.g. WH_GID "W1" and ID "JDKD" give
            // "W1JDKDWAYBILLNO_JDKDORKY_TEMPLATEINFO", and a null WhModel drops the first part.
            var cacheKey = this.WhModel?.WH_GID + CarrierInterface.CARRIER_INTERFACE_ID + JDKD_TEMPLATEINFO;
            var templateInfoCache = this.cache.Get<string>(cacheKey);
            if (string.IsNullOrEmpty(templateInfoCache))
            {
                //获取京东的客户编码
                var cpCode = this.Request?.CpCode;
                // Uses the request's cpCode, else PlatformCarrierCode; with neither, returns
                // without setting PrintTemplateInfo.
                cpCode = string.IsNullOrEmpty(cpCode) ? this.PrintArgs.Common.PlatformCarrierCode : cpCode;
                if (string.IsNullOrEmpty(cpCode))
                {
                    return;
                }
                // One-element JSON array, e.g. [{"cpCode":"C1"}].
                var cpCodeParam = "[{\"cpCode\":\"" + cpCode + "\"}]";
                // Reuses jdWLPrintUrl, which Print has already set from PrintUrl when given.
                var tempResult = SendRequest(jdWLPrintUrl, printTemplateMethod, "jdcloudprint", this.PrintArgs.Common.AppKey,
 this.PrintArgs.Common.AppSecret, this.PrintArgs.Common.AccessToken, "2.0", cpCodeParam);
                LogEx.LogInfo("获取京东模板返回值：" + tempResult);
                var templateInfoResonse = tempResult.DeserializeObject<TemplateInfoResponse>();
                if (templateInfoResonse == null)
                {
                    throw new BusinessException("获取京东快递or快运打印模板信息为空，请检查");
                }
                if (templateInfoResonse.data == null)
                {
                    throw new BusinessException("获取京东快递or快运打印模板信息为空，请检查");
                }
                // Stores the serialized data, so later calls sharing this cache and key skip the
                // request and take the else branch.
                this.cache.Set(cacheKey, templateInfoResonse.data.JsonSerializer());
                this.resResponse.PrintTemplateInfo = templateInfoResonse.data.JsonSerializer();
            }
            else
            {
                this.resResponse.PrintTemplateInfo = templateInfoCache;
            }
        }

        /// <summary>
        /// 获取原签名字符串
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        protected override string GetOriginalSignStr(Args args)
        {
            // Same layout as the print sign but with "method" and the current create path; method
            // must already hold the JDKY path when the interface is JDKY.
            JDWLCommonArgs commonArgs = this.GetCommonArgs(args.Common);
            return args.Common.AppSecret + "access_token" + args.Common.AccessToken + "app_key"
                            + args.Common.AppKey + "method" + this.method + "param_json" + args.Data + "timestamp" + args.TS + "v"
                             + commonArgs.v + args.Common.AppSecret;
        }

        protected override Dictionary<string, string> BuilderBodyParam(Args args)
        {
            JDWLCommonArgs commonArgs = this.GetCommonArgs(args.Common);
            // Switches the create path for JDKY and leaves the field changed for the rest of this
            // instance's life.
            if ("JDKY" == CarrierInterface.CARRIER_INTERFACE_ID)
            {
                method = "/eclpopenservice/createwborder";
            }
            return this.OrganizeParamDictionary(args.Common.AppKey, this.method, args.Common.AccessToken,
                  args.Data, args.TS, commonArgs.v, args.Sign);
        }

        /// <summary>
        /// Inserts parameters in a fixed order; the print variant omits method because the print
        /// path carries the domain instead.
        /// </summary>
        private Dictionary<string, string> OrganizeParamDictionary(string appKey, string method, string accessToken,
            string format, string timeStamp, string version, string sign, bool isPrint = false)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            // The order JSON comes first: a JSON post (SetHttpInfo) sends the first value alone as its body.
            param.Add("param_json", format);
            param.Add("app_key", appKey);
            param.Add("access_token", accessToken);
            if (!isPrint)
            {
                param.Add("method", method);
            }
            param.Add("timestamp", timeStamp);
            param.Add("v", version);
            param.Add("sign", sign);
            return param;
        }

        /// <summary>
        /// Static signed-request chain: GetUri signs and builds the query string, GetRequest
        /// configures a POST, Send writes the body and GetResponse reads the reply; any exception
        /// is logged and rethrown unchanged.
        /// </summary>
        public static string SendRequest(string baseUrl, string method, string domain, string appKey, string appSecret, string accessToken, string version, string requestBody)
        {
            var req = GetRequest(GetUri(baseUrl, method, domain, appKey, appSecret, accessToken, version, requestBody));
            try
            {
                Send(requestBody, req);
                return GetResponse(req);
            }
            catch (Exception ex)
            {
                LogEx.LogInfo("Error occur when send request,Message is " + ex.Message);
                throw;
            }
        }

        private static void Send(string requestBody, HttpWebRequest req)
        {
            using (Stream reqstream = req.GetRequestStream())
            {
                // Writes the body as UTF-8; GetBytes adds no byte-order mark.
                byte[] postBytes = Encoding.GetEncoding("UTF-8").GetBytes(requestBody);
                reqstream.Write(postBytes, 0, postBytes.Length);
            }
        }

        private static string GetResponse(HttpWebRequest req)
        {
            // HttpWebRequest.GetResponse throws WebException on non-success statuses, so error
            // bodies reach the caller only through the exception.
            using (var rsp = (HttpWebResponse)req.GetResponse())
            {
                Encoding encoding = Encoding.GetEncoding("UTF-8");
                using (Stream stream = rsp.GetResponseStream())
                {
                    using (var reader = new System.IO.StreamReader(stream, encoding))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        private static HttpWebRequest GetRequest(Uri uri)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.CreateDefault(uri);
            req.ServicePoint.Expect100Continue = false;//解决HTTP错误100的问题
            req.Method = "POST";
            req.KeepAlive = false;
            req.Accept = "*/*";
            req.ContentType = "application/json;charset=UTF-8";
            // Both the request timeout and stream read/write timeout are 10,000 ms.
            req.Timeout = 10000;
            req.ReadWriteTimeout = 10000;
            return req;
        }

        private static Uri GetUri(string baseUrl, string method, string domain, string appKey, string appSecret, string accessToken, string version, string requestBody)
        {
            // Local time; the same string is signed and sent, so the two always match.
            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string sign = GenerateSign(appKey, accessToken, appSecret, method, time, version, requestBody);
            LogEx.LogInfo("Sign is:"+ sign);
            // Query values are concatenated without escaping, and the sign covers only the body
            // and the listed values, not the domain.
            string requestUri = baseUrl + "/" + method + "?"
                    + "access_token=" + accessToken
                    + "&app_key=" + appKey
                    + "&method=" + method
                    + "&timestamp=" + time
                    + "&v=" + version
                    + "&sign=" + sign
                    + "&LOP-DN=" + domain;

            Uri uri = new Uri(requestUri);
            // GetLeftPart(Path) logs the URL without its query string.
            LogEx.LogInfo(string.Format("Uri is:{0}", uri.GetLeftPart(UriPartial.Path)));
            return uri;
        }

        private static string GenerateSign(string appKey, string accessToken, string appSecret, string method, string timestamp, string version, string paramJson)
        {
            // Same layout as GetOriginalSignStr, with the method path in the method slot.
            string signStr = appSecret + "access_token" + accessToken + "app_key" + appKey + "method" + method + "param_json" + paramJson + "timestamp" + timestamp + "v" + version + appSecret;
            return SignJD(signStr);
        }

        private static string SignJD(string signStr)
        {
            byte[] result = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(signStr));
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < result.Length; i++)
            {
                // "X2" gives two uppercase hex digits per byte, so the 16-byte MD5 becomes 32
                // characters.
                builder.Append(result[i].ToString("X2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// 解析原始返回数据
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        protected override Result<string> ParseWebResponse(string response)
        {
            //如果是京东快运单号获取
            if ("JDKY" == CarrierInterface.CARRIER_INTERFACE_ID)
            {
                // JDKY replies are routed to their own format before any content check.
                return this.JDKYResponse(response);
            }
            if (response.Contains("error_response"))
            {
                JDWLWaybillNoResponse error = response.DeserializeObject<JDWLWaybillNoResponse>();
                // flag is true only for resultCode 100 with no error_response or code "0"; the
                // message prefers zh_desc, else resultMessage.
                return new Result<string> { flag = (error.resultCode == 100 && (error.error_response == null || error.error_response.code == "0")), data = error.deliveryId, msg = (string.IsNullOrEmpty(error.error_response?.zh_desc) ? error.resultMessage : error.error_response?.zh_desc) };
            }

            // JObject.Parse throws unless the reply is a JSON object; a reply without data keeps
            // any earlier waybillCode.
            var rspToken = JObject.Parse(response)["data"];
            if (rspToken != null)
            {
                waybillCode = (string)rspToken["waybillCode"];
            }
           

            // Interface callers receive the whole reply as data; other callers receive just the
            // waybill code.
            if (this.Request.IsInterfaceInvoke)
            {
                JDKDAndJDKYResponse result = response.DeserializeObject<JDKDAndJDKYResponse>();
                // msg and subMsg are joined, e.g. "ok" and null give "ok——》".
                return new Result<string> { flag = result.success, data = response, msg = result.msg + "——》" + result.subMsg };
            }
            else
            {
                JDKDAndJDKYResponse result = JsonConvert.DeserializeObject<JDKDAndJDKYResponse>(response);
                return new Result<string> { flag = result.success, data = waybillCode, msg = result.msg + "——》" + result.subMsg };
            }
           
        }

        private Result<string> JDKYResponse(string response)
        {
            JDKYResponse result = response.DeserializeObject<JDKYResponse>();
            // resultCode 0 means failure; any other value, negative included, counts as success
            // and stores lwbNo as the waybill code.
            if (result.resultCode == 0)
            {
                return new Result<string> { flag = false, data = response, msg = result.resultMsg };
            }
            else
            {
                waybillCode = result.lwbNo;
                return new Result<string> { flag = true, data = response, msg = result.resultMsg };
            }
        }

        protected override string BuildData(string orgData)
        {
            // Only interface invocations fill placeholders; other data goes to the base unchanged.
            if (Request.IsInterfaceInvoke)
            {
                if (Request.IsUpdateWayBillInfo)
                {
                    // Inserts "waybillCode":"X", with its trailing comma, so the template must
                    // have another field after #UpdateInfo.
                    var waybillNo = "\"waybillCode\":\"" + Request.WayBillNo + "\",";
                    orgData = orgData.Replace("#UpdateInfo", waybillNo);

                }
                else
                {
                    orgData = orgData.Replace("#UpdateInfo", "");
                }
                //产品附件非空验证
                if (string.IsNullOrEmpty(Request.ProductAttrsJson) && CarrierInterface.CARRIER_INTERFACE_ID == "JDKD")
                {
                    throw new Exception( "保价不能为空");
                }
                //对货品信息进行验证
                if (!Request.IsUpdateWayBillInfo)
                {
                    // Weight, volume and product name are checked only for new waybills; zero
                    // counts as missing, e.g. weight 0 is rejected.
                    if (Request.multiPackageInfo.weight == 0)
                    {
                        throw new BusinessException("货品重量不能为空");
                    }
                    if (Request.multiPackageInfo.volume == 0)
                    {
                        throw new BusinessException("货品体积不能为空");
                    }
                    if (string.IsNullOrEmpty(Request.multiPackageInfo.productName))
                    {
                        throw new BusinessException("货品名称不能为空");
                    }

                }

                //包裹数验证
                if (Request.multiPackageInfo.multiPackageQty == 0)
                {

                    throw new BusinessException("包裹数不能为空");
                }

                // A null productName or ProductAttrsJson passed to Replace deletes the placeholder
                // rather than leaving it.
                orgData = orgData.Replace("#weight", Request.multiPackageInfo.weight.ToString())
                    .Replace("#productName", Request.multiPackageInfo.productName?.ToString())
                    .Replace("#volume", Request.multiPackageInfo.volume.ToString())
                    .Replace("#quantity", Request.multiPackageInfo.multiPackageQty.ToString())
                    .Replace("#ProductAttrsJson", Request.ProductAttrsJson);
            }

            return base.BuildData(orgData);
        }

        /// <summary>
        /// Adds the API version v, used in both sign and body, and a lowercase code used when Code
        /// is empty.
        /// </summary>
        protected class JDWLCommonArgs : CommonArgs
        {
            public string v { get; set; }
            public string code { get; set; }
        }

    }

    /// <summary>
    /// success becomes the Result flag; msg and subMsg are joined for the message.
    /// </summary>
    public class JDKDAndJDKYResponse
    {
        public string code { get; set; }
        public string msg { get; set; }
        public string requestId { get; set; }
        public string subMsg { get; set; }
        public bool success { get; set; }
    }
    /// <summary>
    /// data is kept as an untyped object and re-serialized unchanged for caching and
    /// PrintTemplateInfo.
    /// </summary>
    public class TemplateInfoResponse : JDKDAndJDKYResponse
    {
        public object data { get; set; }
    }
    /// <summary>
    /// resultCode 0 marks failure; on any other value lwbNo is taken as the waybill code.
    /// </summary>
    public class JDKYResponse
    {
        public int resultCode { get; set; }
        public string resultMsg { get; set; }
        public string wbNo { get; set; }
        public string lwbNo { get; set; }
        public string thrOrderId { get; set; }  
        public string providerCode { get; set; }
        public int deliveryMthd { get; set; }
        public string providerName { get; set; }
        public ResultForLwbMainList resultForLwbMainList { get; set; }
    }

    public class ResultForLwbMainList
    {
        public string wb { get; set; }
        public string lwb { get; set; }
    }
}

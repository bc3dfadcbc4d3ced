/*
 * Requests a shipping waybill and a printable HTML label from the vipapis open API for one
 * warehouse shipping order. SetParam stores the order, carrier, packing and owner data in fields.
 * GetWayBill builds request settings from those fields and handles only the SPSP scenario. That
 * path reads the configured request JSON, asks for a transport number unless a master number is
 * already given, and then asks for the label. Each remote call goes through GetData. GetData signs
 * the sorted system parameters plus the body with HMAC-MD5 keyed by the app secret, posts the
 * JSON, and can refresh the token and repeat the call once per instance.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 承运商接口实现
    /// </summary>
    public class CarrierApi_VipShop : BaseCarrierApi
    {
        #region 私有变量
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;
        /// <summary>
        /// Order, carrier, packing, owner and configuration fields hold what SetParam received, and
        /// GetSetting reads them to build the request settings.
        /// </summary>
        private WHConfigQueryDTO _whModel;
        private UDFSettingDTO _udfSettingDto;
        private CarrierEditDTO _carrier;
        private ShippingOrderEditDTO _order;
        private ShippingPackingDetailQueryDTO _packingDetail;
        private List<ShippingPackingDetailListQueryDTO> _packingDetailList;
        private OwnerEditDTO _owner;
        private CarrierInterfaceEditDTO _carrierInterface;
        private decimal _cartonWeight;
        private bool _isWave;
        private UDFSettingDTO _reportValueInfo;
        private int _caseCount;//箱数
        private bool _isParentchildMonogram;
        #endregion
        #region 公共方法
        public CarrierApi_VipShop(IWmsWorkContext unity, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitOfWork)
        {
            _unity = unity;
            _crud = crud;
            _unitofWork = unitOfWork;
        }

        /// <summary>
        /// 设置参数
        /// </summary>
        /// <param name="carrier"></param>
        /// <param name="order"></param>
        /// <param name="owner"></param>
        /// <param name="carrierInterface"></param>
        #region 设置参数
        public void SetParam(CarrierEditDTO carrier, ShippingOrderEditDTO order, ShippingPackingDetailQueryDTO packingDetail,
            List<ShippingPackingDetailListQueryDTO> packingDetailList, OwnerEditDTO owner, CarrierInterfaceEditDTO carrierInterface
            , UDFSettingDTO udfSettingDto, decimal cartonWeight, bool isWave, int caseCount, UDFSettingDTO reportValueInfo = null, WHConfigQueryDTO whModel = null
           , bool isParentchildMonogram = false)
        {
            // SetParam must run before GetWayBill, because GetSetting reads these fields; omitted
            // optional arguments leave null or false here.
            _carrier = carrier;
            _order = order;
            _packingDetail = packingDetail;
            _packingDetailList = packingDetailList;
            _owner = owner;
            _carrierInterface = carrierInterface;
            _udfSettingDto = udfSettingDto;
            _cartonWeight = cartonWeight;
            _isWave = isWave;
            _reportValueInfo = reportValueInfo;
            _whModel = whModel;
            _caseCount = caseCount;
            _isParentchildMonogram = isParentchildMonogram;
        }
        #endregion

        /// <summary>
        /// Returns the UDF setting passed to SetParam, or null if SetParam has not run.
        /// </summary>
        public UDFSettingDTO GetUdfSettingDto()
        {
            return _udfSettingDto;
        }
        #endregion
        /// <summary>
        /// GetSetting builds this at the start of each GetWayBill call. GetData, GetSysParams and
        /// the token methods read the app key, token, secret and interface URL from it, so they
        /// depend on GetSetting having run first.
        /// </summary>
        private CarrierInterfaceCommonArgs setting;

        /// <summary>
        /// Rebuilds setting from the current field values on every call, so values passed to
        /// SetParam between calls take effect.
        /// </summary>
        private void GetSetting()
        {
            ProcessCarrierInterfaceSetting proces = new ProcessCarrierInterfaceSetting();
            proces.SetParam(_carrierInterface, _order, _carrier, _packingDetailList, _owner, _cartonWeight, _packingDetail, _whModel, _reportValueInfo, _multiPlatform);
            setting = proces.BuildCarrierInterfaceSetting();
        }

        /// <summary>
        /// 获取运单
        /// </summary>
        public Result<string> GetWayBill(ref WaybillPrintType printType)
        {
            GetSetting();
            // An empty EBusinessID stops the call before any network request, since its value
            // selects the access scenario.
            if (string.IsNullOrEmpty(setting.EBusinessID))
            {
                return Result<string>.CreateFail(C.R("未设置场景参数【EBUSINESSID】!"));
            }
            var scenarioType = setting.EBusinessID.ToEnum<AccessScenario>();
            // Only SPSP is handled; any other scenario returns a failure result and leaves
            // printType unchanged.
            if (scenarioType == AccessScenario.SPSP)
            {
                // SPSP reports single-label printing back through the ref parameter before the
                // label is fetched.
                printType = WaybillPrintType.Single;
                return GetWayBillForSPSP();
            }
            else
            {
                 return Result<string>.CreateFail("场景不存在");
            }
        }


        /// <summary>
        /// 获取唯品会的运单
        /// </summary>
        private Result<string> GetWayBillForSPSP()
        {
            // The transport number call and the label call both go to this service name.
            var service = "vipapis.jitx.JitXService";
            GetTransportNosRequest req = new GetTransportNosRequest();
            try
            {
                // RequestData is the configured business JSON for getTransportNos, and it also
                // supplies the vendor, order and carrier for the label request. A parse error
                // becomes a failure result instead of an exception.
                req = JsonConvert.DeserializeObject<GetTransportNosRequest>(setting.RequestData);
            }
            catch (Exception)
            {
                return Result<string>.CreateFail("请求报文配置错误");
            }
            // A preset master transport number skips the getTransportNos call entirely.
            string transprot_no = req.master_transport_no;
            if (string.IsNullOrEmpty(transprot_no))
            {
                // The API expects business parameters under a request key, so the raw JSON is
                // embedded. For example, {"vendor_id":1} becomes { "request":{"vendor_id":1}}.
                string getTransportNosData = "{ \"request\":" + setting.RequestData + "}";
                // GetData throws BusinessException on transport failure, and AnalysisData throws
                // when returnCode is not "0". Only the first number in the returned list is used.
                string transprot_nos = GetData(service, Method.GetTransportNos, getTransportNosData);
                //解析json数据
                transprot_no = AnalysisData<List<string>>(transprot_nos).FirstOrDefault();
            }
            //获取面单
            GetOrderLabelRequest getOrderLabelReq = new GetOrderLabelRequest();
            getOrderLabelReq.vendor_id = req.vendor_id;
            // One box is requested, box 1 of a total of 1, with an empty goods list.
            PrintDetail print = new PrintDetail()
            {
                order_sn = req.order_sn,
                transport_no = transprot_no,
                carrier_code = req.carrier_code,
                box_no = 1,
                total_package = 1,
                goods_info = new List<string>()
            };
            getOrderLabelReq.print_details = new List<PrintDetail>() { print };
            // HTML makes the label come back as markup in order_label.
            getOrderLabelReq.template_type = "HTML";
            var ReqData = "{ \"request\":" + JsonConvert.SerializeObject(getOrderLabelReq) + " }";
            //获取面单
            var data = GetData(service, Method.GetPrintTemplate, ReqData);
            // The transport number is the success data and the label markup goes in msg, so the
            // caller reads both from one Result.
            string WaybillStr = AnalysisData<List<OrderLabel>>(data).FirstOrDefault().order_label;
            var result = Result<string>.CreateSuccess(transprot_no);
            result.msg = WaybillStr;
            return result;
        }
        /// <summary>
        /// 解析json数据，提取有效数据
        /// </summary>
        private T AnalysisData<T>(string data)
        {
            // Expects an object with returnCode, result and returnMessage. For example,
            // {"returnCode":"0","result":["T1"]} yields a list holding T1, while any other code
            // throws with returnMessage as the message.
            JObject jObject = JObject.Parse(data);
            if (jObject["returnCode"].ToString() == "0")
            {
                return JsonConvert.DeserializeObject<T>(jObject["result"].ToString());
            }
            else
            {
                throw new Exception(jObject["returnMessage"].ToString());
            }
        }
        /// <summary>
        /// 获取AccessToken
        /// </summary>
        private void GetToken()
        {
            // Builds an authorization-code token request from the app key and secret in setting
            // plus fixed redirect, client IP and code values. The response body is only written to
            // the log.
            string app_key = setting.AppKey;
            string app_secret = setting.AppSecret;
            string redirect_uri = "https://www.redirect.example/";
            string request_client_ip = "203.0.113.10";
            string code = "<AUTHORIZATION_CODE>";
            var url = "https://auth.vip.com/oauth2/token?grant_type=authorization_code&client_id=" + app_key + "&client_secret=" + app_secret + "&redirect_uri=" + redirect_uri + "&request_client_ip=" + request_client_ip + "&code=" + code;
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // Timeout is in milliseconds, so the request gives up after 60 seconds.
                httpWebRequest.Timeout = 60000;
                try
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                    Stream stream = httpResponse.GetResponseStream();
                    string responseStr = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                    LogEx.LogInfo("返回:" + responseStr);
                    stream.Close();
                    httpResponse.Dispose();
                }
                catch (WebException ex)
                {
                    // Both catch blocks rethrow as a plain Exception that carries just the
                    // message.
                    throw new Exception(ex.Message);
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 刷新token
        /// </summary>
        private void RefreshToken()
        {
            // Sends the app token, key, secret and month code from setting to the OAuth refresh
            // method through GetData; the reply is not read here.
            string service = "vipapis.oauth.OauthService";
            string app_secret = setting.AppSecret;
            string method = Method.RefreshToken;
            var data = new
            {
                fc = new
                {
                    appToken = setting.AppToken,
                    appKey = setting.AppKey,
                    appSecret = setting.AppSecret,
                    monthCode = setting.MonthCode
                }
            };
            GetData(service, method, JsonConvert.SerializeObject(data));
        }

        /// <summary>
        /// 根据约定的拼接规则生成签名串.
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        private string ConvertToSortStr(Dictionary<string, string> param)
        {
            // Returns null for a null or empty dictionary, and GetData then concatenates it as an
            // empty string.
            if (param == null || param.Count == 0)
            {
                return null;
            }

            String[] keys = param.Keys.ToArray();
            // Keys are sorted with the default string comparison, and each non-empty key is
            // followed directly by its value with no separators. For example, {method:m, appKey:k}
            // gives appKeykmethodm.
            Array.Sort(keys);
            StringBuilder sb = new StringBuilder();

            foreach (string key in keys)
            {
                var value = param[key];
                if (!String.IsNullOrEmpty(key) && !String.IsNullOrEmpty(value))
                {
                    sb.Append(key).Append(value);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 拼接Url上的get参数
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        private string GetQueryString(Dictionary<string, string> param)
        {
            string queryString = "";
            try
            {
                StringBuilder sb = new StringBuilder();
                // first turns true after the first pair is written, so & appears only between
                // pairs.
                bool first = false;

                string[] keys = param.Keys.ToArray();
                Array.Sort(keys);

                foreach (string key in keys)
                {
                    String value = param[key];
                    // Pairs with empty values are left out, as in the signing string. Values are
                    // URL-encoded as UTF-8, giving for example timestamp=1700000000&version=1.0.0.
                    if (!String.IsNullOrEmpty(key) && !String.IsNullOrEmpty(value))
                    {
                        if (first)
                        {
                            sb.Append("&");
                        }
                        else
                        {
                            first = true;
                        }
                        sb.Append(key).Append("=");
                        sb.Append(HttpUtility.UrlEncode(value, Encoding.GetEncoding("utf-8")));
                    }
                }
                queryString = sb.ToString();
            }
            catch (Exception ex)
            {
                // On error the built text is discarded and an empty string is returned.
                Console.WriteLine(ex);
            }
            return queryString;
        }

        /// <summary>
        /// 流转化成字符串
        /// </summary>
        /// <param name="Stream"></param>
        /// <returns></returns>
        private String StreamToString(Stream Stream)
        {
            StreamReader sr = new StreamReader(Stream, Encoding.UTF8);
            StringBuilder sb = new StringBuilder();
            // Reads 1024-character chunks until the stream ends and appends only the count
            // actually read.
            char[] outb = new char[1024];

            while (!sr.EndOfStream)
            {
                int rs = sr.Read(outb, 0, outb.Length);
                sb.Append(outb, 0, rs);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 获取当时时间的开区间值
        /// </summary>
        /// <returns></returns>
        private Int64 CurrentTimeMillis()
        {
            DateTime dt1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Milliseconds since the Unix epoch in UTC; GetSysParams divides by 1000 to send whole
            // seconds.
            return (Int64)(DateTime.UtcNow - dt1970).TotalMilliseconds;
        }

        /// <summary>
        /// 生成API公共系统参数,以字典格式(key=value)返回
        /// </summary>
        /// <param name="service"></param>
        /// <param name="method"></param>
        /// <returns></returns>
        private Dictionary<string, string> GetSysParams(String service, String method)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            // These parameters are both signed and sent in the query string. GetData adds sign
            // afterwards, so sign is not part of the signed text.
            param.Add("service", service);
            param.Add("method", method);
            param.Add("version", "1.0.0");
            param.Add("timestamp", (CurrentTimeMillis() / 1000).ToString());
            param.Add("format", "json");
            param.Add("appKey", setting.AppKey);
            param.Add("accessToken", setting.AppToken);
            param.Add("language", "zh");

            return param;
        }

        /// <summary>
        /// 获取vip数据
        /// </summary>
        /// <param name="service"></param>
        /// <param name="method"></param>
        /// <param name="busiParams"></param>
        /// <returns></returns>
        private string GetData(string service, string method, string busiParams)
        {
            string result = string.Empty;
            Stream reqst = null, respt = null;
            string app_secret = setting.AppSecret;
            try
            {
                Dictionary<string, string> param = GetSysParams(service, method);
                // The signed text is the sorted key-value string followed by the raw JSON body, so
                // the body must be sent exactly as signed.
                string data = ConvertToSortStr(param) + busiParams;
                LogEx.LogInfo("data:" + busiParams);
                // An HMAC-MD5 digest keyed by the app secret, written as 32 uppercase hex
                // characters.
                string sign = HmacUtil.byte2hex(HmacUtil.encryptHMAC(data, app_secret));
                param.Add("sign", sign);
                string serverUrl = setting.InterfaceUrl;
                // A trailing slash is ensured before the query string is appended.
                if (!serverUrl.EndsWith("/"))
                {
                    serverUrl = serverUrl + "/";
                }
                LogEx.LogInfo("调用接口请求:" + serverUrl);
                LogEx.LogInfo("sign:" + sign);
                var target = WebRequest.Create(serverUrl + "?" + GetQueryString(param)) as HttpWebRequest;
                target.Method = "POST";
                target.ContentType = "application/json;charset=utf-8";
                reqst = target.GetRequestStream();
                // The body is the same busiParams text that was signed, encoded as UTF-8.
                byte[] body = Encoding.GetEncoding("utf-8").GetBytes(busiParams);
                reqst.Write(body, 0, body.Length);

                respt = target.GetResponse().GetResponseStream();

                result = StreamToString(respt);
                LogEx.LogInfo("调用接口" + service + "_" + method + "返回:" + result);
                // When the reply contains the invalid-token text and no retry has happened yet,
                // the token is refreshed and the call repeated. errorTimes is never reset in this
                // class, so later calls on the same instance do not retry again.
                if (result.Contains("access token invalid") && errorTimes == 0)
                {
                    errorTimes += 1;
                    RefreshToken();
                    result = GetData(service, method, busiParams);
                }
            }
            catch (Exception e)
            {
                // Any failure becomes BusinessException with the message only, including HTTP
                // errors from GetResponse and errors from the repeated call.
                throw new BusinessException(e.Message);
            }
            finally
            {
                // Both streams are closed whether the call succeeded or failed.
                if (reqst != null)
                {
                    reqst.Close();
                }
                if (respt != null)
                {
                    respt.Close();
                }

            }
            return result;
        }
        /// <summary>
        /// Counts token-refresh retries made by GetData on this instance.
        /// </summary>
        private int errorTimes = 0;
    }

    /// <summary>
    /// Signing helpers for GetData: an HMAC-MD5 digest of UTF-8 text and its hex rendering.
    /// </summary>
    public class HmacUtil
    {
        public static byte[] encryptHMAC(string data, string secret)
        {
            // The secret's UTF-8 bytes form the key, and the MD5 digest is 16 bytes long.
            System.Security.Cryptography.HMAC alg = new System.Security.Cryptography.HMACMD5(Encoding.UTF8.GetBytes(secret));
            return SignData(Encoding.UTF8.GetBytes(data), alg);
        }

        private static byte[] SignData(byte[] data, System.Security.Cryptography.HMAC alg)
        {
            return alg.ComputeHash(data);
        }

        private static readonly String HEXSTR = "0123456789ABCDEF";

        public static String byte2hex(byte[] bytes)
        {
            StringBuilder sign = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each byte becomes two uppercase hex digits with the high nibble first, so 0x3C
                // gives 3C and 0x0A gives 0A.
                sign.Append(HEXSTR[(bytes[i] & 0xF0) >> 4]);
                sign.Append(HEXSTR[bytes[i] & 0x0F]);
            }
            return sign.ToString();
        }
    }
}

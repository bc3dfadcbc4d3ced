/*
 * Builds and signs the order-creation and waybill-print requests for one third-party carrier, then
 * turns the carrier's reply into a waybill number. The base proxy drives the flow and reads the
 * MD5, hex and timestamp settings, the common-args factory, the body builders and the sign-string
 * builders defined here. ParseWebResponse keeps the decoded reply in res for ResponseData and
 * fills UdfSetingDto from the first waybill's pdf_info. BuildResponse hands out whatever
 * UdfSetingDto holds at that moment, so its fields come from the most recent parsed reply.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using SCM.WMS7.Service.ThreeCarrierInterface.TS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 韵达接口
    /// </summary>
    public class CarrierApi_YD : ThreeCarrierInterfaceAPIPrintProxy
    {
        /// <summary>
        /// 请求三方电子面单接口方法。
        /// </summary>
        private readonly string method;

        /// <summary>
        /// 打印运单详情。
        /// </summary>
        private readonly string printMethod;

        /// <summary>
        /// Null until ParseWebResponse runs, so ResponseData is null before any reply and
        /// afterwards is the untyped data object of the latest reply.
        /// </summary>
        private YunDaBaseResponse res;
        public override object ResponseData => res?.data;

        /// <summary>
        /// CSUDF数据
        /// </summary>
        public SCM.WMS7.DTO.Api.UDFSettingDTO UdfSetingDto;


        /// <summary>
        /// Starts with an empty UDF settings object so BuildResponse has one to return even when no
        /// reply carried pdf_info.
        /// </summary>
        public CarrierApi_YD(Quantum.Framework.IWmsWorkContext unity)
            : base(unity)
        {
            method = "createBmOrder";
            printMethod = "cloud.print.waybill";
            UdfSetingDto = new SCM.WMS7.DTO.Api.UDFSettingDTO();
        }

        /// <summary>
        /// The base class reads these when signing: an MD5 hash, hex-encoded, with a timestamp.
        /// </summary>
        protected override EncryptType EncryptType => EncryptType.MD5;

        protected override EncodeType EncodeType => EncodeType.Hex;

        protected override TSType TSType => TSType.TimeStamp;

        /// <summary>
        /// The encoder is cast to HexEncode and set to x2 (two lowercase digits per byte), the same
        /// format getDigest uses; any other encoder type would throw InvalidCastException.
        /// </summary>
        protected override void InitSign(IEncrypt encrypt, IEncode encode)
        {
            ((HexEncode)encode).Type = HexType.x2;
        }

        /// <summary>
        /// Returning YDCommonArgs lets GetCommonArgs reach PartnerId and Secret later.
        /// </summary>
        protected override CommonArgs CreateCommonArgs()
        {
            return new YDCommonArgs();
        }

        /// <summary>
        /// The `as` cast yields null for any other args type, and the callers' property reads would
        /// then throw NullReferenceException.
        /// </summary>
        private YDCommonArgs GetCommonArgs(CommonArgs args)
        {
            return args as YDCommonArgs;
        }

        /// <summary>
        /// 准备其它部分
        /// </summary>
        /// <param name="args"></param>
        protected override void ConvertOtherInfo(Args args)
        {
        }

        /// <summary>
        /// 组织请求主体数据
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        protected override Dictionary<string, string> BuilderBodyParam(Args args)
        {
            var cArgs = GetCommonArgs(args.Common);
            // Newlines and tabs are stripped before signing, so the signed text and the sent
            // "orders" value are the same string; null or empty Data becomes "".
            args.Data = ReplaceSpecialString(args.Data, "");

            var dic = new Dictionary<string, string>();
            dic.Add("orders", args.Data);

            // The sign is the lowercase-hex MD5 of the order JSON, an underscore and AppSecret;
            // for example, data {"a":1} with secret S hashes the text {"a":1}_S.
            args.Sign = getDigest(args.Data + '_' + cArgs.AppSecret);

            // HttpInfo is created when it is absent, so the header writes below have a target.
            if (args.HttpInfo == null)
            {
                args.HttpInfo = new HttpBaseInfo();
            }
            args.HttpInfo.NeedEncodeURI = false;
            args.HttpInfo.ContentType = "application/json;charset=UTF-8";
            // The key, the sign and args.TS go in headers, and the body holds only the orders
            // entry.
            args.HttpInfo.HeaderDic.Add("app-key", cArgs.AppKey);
            args.HttpInfo.HeaderDic.Add("sign", args.Sign);
            args.HttpInfo.HeaderDic.Add("req-time", args.TS);

            return dic;
        }

        /// <summary>
        /// 替换特殊字符
        /// </summary>
        /// <param name="oldStr"></param>
        /// <param name="repStr"></param>
        /// <returns></returns>
        private string ReplaceSpecialString(string oldStr, string repStr)
        {
            // Null or empty input returns "" rather than null.
            if (string.IsNullOrEmpty(oldStr))
                return string.Empty;
            else
                return oldStr.Replace("\n", repStr).Replace("\r", repStr).Replace("\t", repStr);
        }

        /// <summary>
        /// 创建签名
        /// </summary>
        /// <param name="plainText"></param>
        /// <returns></returns>
        public string getDigest(string plainText)
        {
            // Each of MD5's 16 bytes becomes two lowercase hex digits, giving a 32-character
            // result.
            MD5CryptoServiceProvider md5Handler = new MD5CryptoServiceProvider();
            byte[] inputBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] hash = md5Handler.ComputeHash(inputBytes);
            // Starts as null; C# concatenation treats null as empty, so the first byte yields an
            // ordinary string.
            string resultHex = null;
            for (int i = 0; i < hash.Length; i++)
            {
                resultHex += hash[i].ToString("x2");
            }
            return resultHex;
        }

        /// <summary>
        /// 设置Http请求信息
        /// </summary>
        /// <returns></returns>
        protected override HttpBaseInfo SetHttpInfo()
        {
            // The creation URL is the configured base URL with "createBmOrder" appended, sent as
            // POST.
            return new HttpBaseInfo()
            {
                Url = CarrierInterface.CARRIER_INTERFACE_URL + method,
                Method = HttpMethod.Post
            };
        }

        /// <summary>
        /// 组织打印请求主体数据
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        protected override Dictionary<string, string> BuilderPrintBodyParam(Args args)
        {
            // The sign is copied from args.Sign and is not computed here.
            var cArgs = GetCommonArgs(args.Common);

            var dic = new Dictionary<string, string>();
            dic.Add("app_key", args.Common.AppKey);
            // "cloud.print.waybill" has no slash, so the Replace leaves it unchanged.
            dic.Add("method", printMethod.Replace('/', '.'));
            dic.Add("access_token", args.Common.AccessToken);
            dic.Add("param_json", args.Data);
            dic.Add("timestamp", args.TS);
            dic.Add("sign", args.Sign);

            return dic;
        }

        /// <summary>
        /// 准备其它部分
        /// </summary>
        /// <param name="args"></param>
        protected override void PrepareOtherPrintInfo(Args args)
        {
        }

        /// <summary>
        /// 获取打印签名原始字符串
        /// </summary>
        /// <param name="args">主体参数。</param>
        /// <returns></returns>
        protected override string GetOriginalPrintSignStr(Args args)
        {
            var cArgs = GetCommonArgs(args.Common);

            var jsonSerializerSettings = new Newtonsoft.Json.JsonSerializerSettings();
            jsonSerializerSettings.NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore;

            // Data is parsed as a JSON object and re-serialized with its keys sorted at every
            // object level, so the signed text does not depend on key order; {"b":1,"a":2} becomes
            // {"a":2,"b":1}. JObject.Parse throws if Data is not a JSON object.
            var parameters = Newtonsoft.Json.JsonConvert.SerializeObject(KeySort(JObject.Parse(args.Data)));
            // The result is the secret, then each parameter name followed by its value in
            // alphabetical order with no separators, then the secret again.
            return args.Common.AppSecret + "app_key" + args.Common.AppKey + "method" + printMethod.Replace('/', '.') +
                   "param_json" + parameters + "timestamp" + args.TS + args.Common.AppSecret;
        }

        /// <summary>
        /// The creation sign text is the JSON of appid, partner_id, secret and orders, followed by
        /// '_' and AppSecret.
        /// </summary>
        protected override string GetOriginalSignStr(Args args)
        {
            var cArgs = GetCommonArgs(args.Common);

            var dic = new Dictionary<string, string>();
            dic.Add("appid", cArgs.AppKey);
            dic.Add("partner_id", cArgs.PartnerId);
            dic.Add("secret", cArgs.Secret);
            dic.Add("orders", args.Data);

            return JsonConvert.JsonSerializer(dic, false) + '_' + cArgs.AppSecret;
        }

        /// <summary>
        /// 解析请求响应
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        protected override Result<string> ParseWebResponse(string response)
        {
            // Kept in res as CarrierApi_YT keeps its answer: the print template reads it (ResponseData).
            var result = res = JsonConvert.DeserializeObject<YunDaBaseResponse>(response);
            // If the reply's result is false, the method returns flag false with the carrier's
            // message and empty data.
            if (result.result)
            {
                // data is held as object, so its text form is parsed again as a list of waybill
                // entries, and only the first entry is used.
                var wayBillInfo = JsonConvert.DeserializeObject<List<YunDaWayBillResponse>>(result.data.ToString());
                if (wayBillInfo.Count > 0)
                {
                    string tempPrintModel = CarrierInterface.PRINT_REPORT_ID;
                    // Wave tasks use the second print template when it is configured and fall back
                    // to the first otherwise.
                    if (interfaceRequest.IS_WAVE)
                    {
                        tempPrintModel = string.IsNullOrEmpty(CarrierInterface.PRINT_REPORT_ID2) ? CarrierInterface.PRINT_REPORT_ID : CarrierInterface.PRINT_REPORT_ID2;
                    }

                    YunDaWayBillResponse wayBill = wayBillInfo[0];

                    // Without pdf_info, UdfSetingDto keeps whatever values it already held.
                    if (!string.IsNullOrEmpty(wayBill.pdf_info))
                    {
                        InitUdfSetingDto(wayBill.pdf_info);
                    }
                    //将印刷方案 Hashcode 也返回给标延任务。
                    var mailNo = wayBill.mail_no + (string.IsNullOrEmpty(tempPrintModel) ? "" : "," + tempPrintModel);

                    // Success needs the waybill's status to be "1" even when the overall result is
                    // true; for example, mail_no 123 with template T gives data "123,T", and with
                    // no template it gives "123".
                    return new Result<string> { flag = wayBill.status == "1", data = mailNo, msg = wayBill.msg };
                }
                else
                    return new Result<string> { flag = result.result, data = string.Empty, msg = result.message };
            }
            else
                return new Result<string> { flag = result.result, data = string.Empty, msg = result.message };
        }

        /// <summary>
        /// The waybill is passed in by the caller, and WayBillResult is flagged true whatever its
        /// value.
        /// </summary>
        protected override CarrierInterfaceResponse BuildResponse(string wayBill)
        {
            // This local res shadows the field that holds the parsed reply.
            var res = new CarrierInterfaceResponse
            {
                CarrierInterfaceId = CarrierInterface.CARRIER_INTERFACE_ID,
                WayBill = wayBill,
                UdfSetingDto = UdfSetingDto,
                PrintInfo = string.Empty,
                WayBillResult = new Result<string> { flag = true, data = wayBill }
            };
            return res;
        }

        private void InitUdfSetingDto(string pdfInfoStr)
        {
            // The object is recreated if someone has set it to null.
            if (UdfSetingDto == null)
            {
                UdfSetingDto = new SCM.WMS7.DTO.Api.UDFSettingDTO();
            }

            // pdf_info is nested JSON: an array whose first element is the text of another array,
            // whose first element is the text of the object mapped to pdf_info. An empty array at
            // either level throws.
            dynamic o = JsonConvert.DeserializeObject<dynamic>(pdfInfoStr)[0].ToString();

            dynamic o1 = JsonConvert.DeserializeObject<dynamic>(o)[0].ToString();
            dynamic o2 = JsonConvert.DeserializeObject<pdf_info>(o1);

            // Five fields fill UDF1 to UDF4 and UDF6, and UDF5 is left untouched.
            UdfSetingDto.UDF1 = o2.position;
            UdfSetingDto.UDF2 = o2.position_no;
            UdfSetingDto.UDF3 = o2.four_code;
            UdfSetingDto.UDF4 = o2.package_wdjc;
            UdfSetingDto.UDF6 = o2.cus_area1;
        }


        /// <summary>   
        /// 排序：根据Key排序  
        /// 将JObject按照Key的顺序生成一个SortedDictionary
        /// </summary>  
        /// <param name="obj">顶层时为Json对象，非顶层时为Dictionary</param>  
        /// <returns>一个SortedDictionary</returns>  
        public static SortedDictionary<string, object> KeySort(JObject obj)
        {
            // Keys are ordered by SortedDictionary's default string comparer, at this level and in
            // every nested object.
            SortedDictionary<string, object> dic = new SortedDictionary<string, object>();
            foreach (var pair in obj)
            {
                //如果JToken是以 JValue 保存的非容器类型  
                if (pair.Value is JValue)
                {
                    // JSON null is also a JValue, so null entries are kept.
                    dic.Add(pair.Key, pair.Value);
                }
                //如果是JObject类型的  
                else if (pair.Value is JObject)
                {
                    dic.Add(pair.Key, KeySort((JObject)pair.Value));
                }
                //如果是JArray类型的  
                else if (pair.Value is JArray)
                {
                    //那么依次对该数组中的每个元素处理，JObject元素按Key排序，其它元素原样保留  
                    object[] values = new object[pair.Value.Count()];
                    // An array becomes an object[] in which object elements are sorted by key and
                    // other elements, including nested arrays, are kept as they are.
                    for (int i = 0; i < pair.Value.Count(); i++)
                    {
                        values[i] = pair.Value[i] is JObject ? (object)KeySort((JObject)pair.Value[i]) : pair.Value[i];
                    }
                    dic.Add(pair.Key, values);
                }
            }
            return dic;
        }

        /// <summary>
        /// 公共参数
        /// </summary> 
        protected class YDCommonArgs : CommonArgs
        {
            /// <summary>
            /// 客户ID
            /// </summary>
            public string PartnerId { get; set; }

            /// <summary>
            /// 密钥
            /// </summary>
            public string Secret { get; set; }
        }
    }
}

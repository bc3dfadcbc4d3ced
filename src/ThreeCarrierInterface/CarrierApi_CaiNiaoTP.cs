/*
 * Requests a waybill from a carrier's HTTP API and turns the reply into a JSON print command.
 * MakeSign fills the shared param dictionary with protocol fields and signs them together with the
 * JSON body. BuilderBodyParam then adds the signature, moves every field into the URL query and
 * leaves only the body as "postdata", so MakeSign must run before it. ParseWebResponse packs the
 * first package's mail number and print data into one string joined by "@AND@", and BuildResponse
 * splits that string again. BuilderRequestPrintStr wraps the waybill, the print data and optional
 * SKU fields into a single print task.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using SCM.WMS7.Service.ThreeCarrierInterface.TS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.Framework.EntityCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.Contract.WMS7;
using SCM.Data.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.RedisStream;
using SCM.WMS7.Service.MqConsumerService.Handler;
using SCM.WMS7.Service.MqProducerService;
using SCM.Common.Extensions;
using SCM.WMS7.Model.Models;
using static SCM.WMS7.Service.ThreeCarrierInterface.ThreeCarrierInterfaceAPIProxy;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 对接菜鸟-淘宝
    /// </summary>
    public class CarrierApi_CaiNiaoTP : ThreeCarrierInterfaceAPIPrintProxy
    {
        /// <summary>
        /// 签名加密方式
        /// 注:注意写 当前类才有效
        /// </summary>
        protected override EncryptType EncryptType { get { return EncryptType.MD5; } }
        /// <summary>
        /// 加密后的格式
        /// 注:注意写 当前类才有效
        /// </summary>
        protected override EncodeType EncodeType { get { return EncodeType.Hex; } }
        /// <summary>
        /// 签名使用的时间格式
        /// 注:注意写 当前类才有效
        /// </summary>
        protected override TSType TSType { get { return TSType.DateTime; } }

        /// <summary>
        /// 商户绑定的端口号
        /// </summary>
        protected override string Port { get { return "13528"; } }
        /// <summary>
        /// Stores the API method name, which MakeSign sends as the "method" parameter, so the name
        /// is also part of the signed text.
        /// </summary>
        public CarrierApi_CaiNiaoTP(IWmsWorkContext unity) : base(unity)
        {
            method = "cainiao.focp.deliveryonlyorder.create";
        }
        /// <summary>
        /// Read-only after construction, so every request from this instance signs the same method
        /// name.
        /// </summary>
        private readonly string method;
        /// <summary>
        /// Shared state between the two request-building steps. MakeSign creates it and fills it
        /// with the signed fields. BuilderBodyParam adds "sign" to it, empties it and returns it
        /// holding only "postdata". It is null until MakeSign has run.
        /// </summary>
        private Dictionary<string, string> param;
        /// <summary>
        /// Wraps the waybill string of resResponse in a PrintApp&lt;string&gt; for callers that
        /// read the response as a print object.
        /// </summary>
        public override object ResponseData { get { return new PrintApp<string>(resResponse.WayBill); } }
        /// <summary>
        /// Gives only the base URL and POST settings. BuilderBodyParam later appends the signed
        /// query string to this same Url.
        /// </summary>
        protected override ThreeCarrierInterfaceAPIProxy.HttpBaseInfo SetHttpInfo()
        {
            return new ThreeCarrierInterfaceAPIProxy.HttpBaseInfo()
            {
                Url = CarrierInterface.CARRIER_INTERFACE_URL,
                Method = HttpMethod.Post,
                ContentType = "application/json;charset=utf-8"
            };
        }
        /// <summary>
        /// Overwrites deliveryOrder.createTime, placeOrderTime and operateTime in the JSON body
        /// with the local server time as "yyyy-MM-dd HH:mm:ss" (24-hour clock), then writes the
        /// JSON back to args.Data. The body must contain a deliveryOrder object for these dynamic
        /// assignments.
        /// </summary>
        protected override void ConvertOtherInfo(Args args)
        {
            dynamic wt = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<dynamic>(args.Data);
            wt.deliveryOrder.createTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            wt.deliveryOrder.placeOrderTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            wt.deliveryOrder.operateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            args.Data = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(wt);
        }

        /// <summary>
        /// Precondition: MakeSign has already created param, otherwise the first Add fails on null.
        /// Add also throws if "sign" is already present.
        /// </summary>
        protected override Dictionary<string, string> BuilderBodyParam(Args args)
        {
            param.Add("sign", args.Sign);

            // Turns each field with a non-blank key and value into "key=value". filterKeys starts
            // empty, so here nothing is excluded by it.
            var temp = new List<string>();
            List<string> filterKeys = new List<string>();
            foreach (var t in param)
            {
                var key = t.Key;
                var value = Convert.ToString(t.Value);
                if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value) && !filterKeys.Contains(key))
                {
                    temp.Add($"{key}={value}");
                }
            }
            ThreeCarrierInterfaceAPIProxy.HttpBaseInfo httpBaseInfo = args.HttpInfo;
            // Changes the Url of args.HttpInfo in place. For example, Url U becomes
            // "U?method=...&timestamp=...&...&sign=ABC...", with the pairs in the dictionary's
            // enumeration order.
            httpBaseInfo.Url = httpBaseInfo.Url + "?" + string.Join("&", temp.ToArray());
            // The query fields now travel in the URL, so the returned body holds only the JSON
            // under "postdata". This is the same args.Data text that was signed.
            param.Clear();
            param.Add("postdata", args.Data);
            return param;
        }
        /// <summary>
        /// Returns null; in this class no separate print request body is built.
        /// </summary>
        protected override Dictionary<string, string> BuilderPrintBodyParam(Args args)
        {
            return null;
        }

        /// <summary>
        /// Returns null; in this class the signature text is built by MakeSign and CreateSign.
        /// </summary>
        protected override string GetOriginalPrintSignStr(Args args)
        {
            return null;
        }

        /// <summary>
        /// Passes when either CUSTOMER_PHONE or CUSTOMER_FAX of the trade partner has
        /// non-whitespace text. It throws a BusinessException only when both are blank.
        /// </summary>
        protected override void Check()
        {
            shipping_trade_partner parter = orderCache.GetParter();
            if (string.IsNullOrWhiteSpace(parter.CUSTOMER_PHONE) && string.IsNullOrWhiteSpace(parter.CUSTOMER_FAX))
            {
                throw new BusinessException("收件人-电话与手机,必填一个!");
            }
        }

        protected override Result<string> ParseWebResponse(string response)
        {
            var res = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<CaiNiaoTpWaybillNoResponse>(response);
            return new Result<string>()
            {
                data = res == null || res.flag != "success" ? "" : res?.packageList?.FirstOrDefault()?.mailNo + "@AND@" + res?.packageList?.FirstOrDefault()?.extendProps?.printData,
                flag = res != null && res.flag == "success",
                msg = res != null && res.flag == "success" ? "" : res?.message
            };
        }

        /// <summary>
        /// Returns null; signing goes through MakeSign in this class.
        /// </summary>
        protected override string GetOriginalSignStr(Args args)
        {
            return null;
        }

        protected override CarrierInterfaceResponse BuildResponse(string wayBill)
        {
            // This splits the value packed by ParseWebResponse. Item 0 is the mail number and item
            // 1 is the print data. Empty entries are kept by the split.
            List<string> list = wayBill.Split(new string[] { "@AND@" }, StringSplitOptions.None).ToList();
            // The print data goes both into PrintInfo and into the msg of WayBillResult. If
            // printData itself contains "@AND@", only the text before that marker lands in
            // list[1].
            return new CarrierInterfaceResponse()
            {
                CarrierInterfaceId = "CAINIAO_TP",
                WayBill = list[0],
                UdfSetingDto = Request.ReportValueInfo,
                WayBillResult = new Result<string>() { flag = true, data = list[0], msg = list[1] },
                PrintInfo = list[1],
            };
        }
        /// <summary>
        /// Recursively copies a JObject into SortedDictionary objects, so keys at every level come
        /// out in sorted order. A JValue is kept as is, and a nested JObject is sorted recursively.
        /// Other token types are skipped.
        /// </summary>
        public static SortedDictionary<string, object> KeySort(JObject obj)
        {
            SortedDictionary<string, object> result = new SortedDictionary<string, object>();
            foreach (var keyValue in obj)
            {
                if (keyValue.Value is JValue)
                {
                    result.Add(keyValue.Key, keyValue.Value);
                }
                else if (keyValue.Value is JObject)
                {
                    result.Add(keyValue.Key, KeySort((JObject)keyValue.Value));
                }
                else if (keyValue.Value is JArray)
                {
                    // An array holding only objects becomes an array of sorted dictionaries. If
                    // any element is not an object, only the non-object elements are stored, as a
                    // list. An empty array yields an empty dictionary array.
                    SortedDictionary<string, object>[] sortedDictionaries = new SortedDictionary<string, object>[keyValue.Value.Count()];
                    List<object> listss = new List<object>();
                    for (int i = 0; i < keyValue.Value.Count(); i++)
                    {
                        var jObject = keyValue.Value[i];
                        if (jObject is JObject)
                        {
                            sortedDictionaries[i] = KeySort((JObject)keyValue.Value[i]);
                        }
                        else
                        {
                            listss.Add(keyValue.Value[i]);
                        }
                    }
                    if (listss.Any())
                    {
                        result.Add(keyValue.Key, listss);
                    }
                    else
                    {
                        result.Add(keyValue.Key, sortedDictionaries);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Casts the encoder to HexEncode, so it throws if the base class supplies any other
        /// encoder. EncodeType returns Hex in this class.
        /// </summary>
        protected override void InitSign(IEncrypt encrypt, IEncode encode)
        {
            ((HexEncode)encode).Type = HexType.X;
        }

        /// <summary>
        /// Rebuilds param from scratch for each signing. BuilderBodyParam relies on the dictionary
        /// left here.
        /// </summary>
        protected override string MakeSign()
        {
            param = new Dictionary<string, string>();
            param.Add("method", method);
            param.Add("timestamp", args.TS);
            param.Add("format", "json");
            param.Add("app_key", args.Common.AppKey);
            param.Add("v", "2.0");
            param.Add("sign_method", "md5");
            param.Add("customerId", args.Common.CustomerName);
            return CreateSign(param, args.Data, args.Common.AppSecret);
        }

        /// <summary>
        /// The text to hash is secret, then each non-empty key followed directly by its value in
        /// key order, then the body, then the secret again. Example: secret "S", one field
        /// format=json and body "{}" give "Sformatjson{}S". Any existing "sign" entry is removed
        /// first, so an old signature never signs itself.
        /// </summary>
        private static string CreateSign(IDictionary<string, string> parameters, string body, string secret)
        {
            parameters.Remove("sign");
            // Sorting uses the SortedDictionary default string comparer. For these fields that
            // gives app_key, customerId, format, method, sign_method, timestamp, v.
            SortedDictionary<string, string> sortedDictionary = new SortedDictionary<string, string>(parameters);
            System.Collections.IEnumerator it = sortedDictionary.GetEnumerator();

            StringBuilder query = new StringBuilder(secret);
            while (it.MoveNext())
            {
                var keyValue = (KeyValuePair<string, string>)it.Current;
                string key = keyValue.Key;
                string value = keyValue.Value;
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    query.Append(key).Append(value);
                }
            }

            query.Append(body);
            query.Append(secret);
            // Hashes the UTF-8 bytes with MD5 and writes each of the 16 bytes as two uppercase hex
            // digits, giving 32 characters. A byte of 0x0A formats as "A" and is padded to "0A".
            byte[] bytes = System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(query.ToString()));
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                string hex = bytes[i].ToString("X");
                if (hex.Length == 1)
                {
                    result.Append("0");
                }
                result.Append(hex);
            }
            return result.ToString();
        }

        protected override WaybillPrintType PrintType => WaybillPrintType.ATTACHMENT;

        /// <summary>
        /// Builds a print command with fresh 32-digit GUIDs (format "N") as request and task IDs.
        /// The command holds one document whose ID is the waybill and whose single content carries
        /// printInfo as params. The printer name is taken from printName.
        /// </summary>
        protected override string BuilderRequestPrintStr(string printName, string printTemplateUrl, string wayBill, string printInfo)
        {
            string jsonDoc = interfaceRequest.ReportValueInfo?.SUB_ORDER;
            CaiNiaoPrintData printData = new CaiNiaoPrintData();
            printData.requestID = System.Guid.NewGuid().ToString("N");
            printData.cmd = "print";
            printData.version = "1.0";
            printData.task = new CaiNiaoPrintTask();
            printData.task.taskID = System.Guid.NewGuid().ToString("N");
            printData.task.printer = printName;
            printData.task.notifyMode = "allInOne";
            printData.task.previewType = "pdf";
            printData.task.preview = false;
            printData.task.documents = new List<PrintDocuments>();
            PrintDocuments printDocuments = new PrintDocuments();
            PrintContents contents = new PrintContents();
            // SKU fields and a template URL are added only when SUB_ORDER holds JSON. They are
            // read from its skuname, sku_xn, sku_remark, skunum and TemplateURL properties.
            if (!string.IsNullOrEmpty(jsonDoc))
            {
                var jObject = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<dynamic>(jsonDoc);
                contents.CustomUdf = new CustomUdfPrintData()
                {
                    data = new CustomUdfPrintDataBody()
                    {
                        sku_name = jObject.skuname,
                        sku_xn = jObject.sku_xn,
                        sku_remark = jObject.sku_remark,
                        sku_num = jObject.skunum,
                    },
                    templateURL = jObject.TemplateURL
                };
            }
            
            contents.@params = printInfo;
            printDocuments.documentID = wayBill;
            printDocuments.contents = new List<PrintContents>() { contents };
            printData.task.documents.Add(printDocuments);

            // Null properties are left out, so without SUB_ORDER the CustomUdf entry does not
            // appear in the JSON at all.
            jsonDoc = Newtonsoft.Json.JsonConvert.SerializeObject(
                printData,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }
            );

            // Strips every "@" from the whole JSON text, including any inside values such as
            // printInfo or the SKU text.
            return jsonDoc.Replace("@", "");
        }

        #region 请求与响应的类
        public class CaiNiaoPrintData
        {
            public string cmd { get; set; }
            public string requestID { get; set; }
            public string version { get; set; }
            public CaiNiaoPrintTask task { get; set; }
        }

        public class CaiNiaoPrintTask
        {
            public string taskID { get; set; }
            public bool preview { get; set; }
            public string printer { get; set; }
            public string notifyMode { get; set; }
            public string previewType { get; set; }
            public List<PrintDocuments> documents { get; set; }
        }

        /// <summary>
        /// ParseWebResponse reads only flag, message and packageList of this reply. The other
        /// properties are filled by deserialization only.
        /// </summary>
        public class CaiNiaoTpWaybillNoResponse
        {
            public string flag { get; set; }
            public string code { get; set; }
            public string success { get; set; }
            public string bizCode { get; set; }
            public string traceId { get; set; }
            public string message { get; set; }
            public string deliverOrderCode { get; set; }
            public ExtendProps extendProps { get; set; }
            public string orderCode { get; set; }
            public string ownerCode { get; set; }
            public List<Package> packageList { get; set; }
            public string remark { get; set; }
            public string logisticsCode { get; set; }
            public string areaTag { get; set; }
            public string originCode { get; set; }
            public string originName { get; set; }
            public string destinationCode { get; set; }
            public string destinationName { get; set; }
            public string routeCode { get; set; }
            public string packageCode { get; set; }
            public string packageName { get; set; }
            public string destinationAllocationCentre { get; set; }
            public string fetchWaybillAccountId { get; set; }
            public string fetchWaybillSite { get; set; }
            public string templateUrl { get; set; }
            public string fetchWaybillCpCode { get; set; }
            public string deliveryType { get; set; }
        }




        #endregion

        public class ExtendProps
        {
            public string erpExtend { get; set; }
            public string logisticsCode { get; set; }
            public string privacy { get; set; }
            public string sourcePlatformOrderCode { get; set; }
            public string tmsCode { get; set; }
        }

        /// <summary>
        /// The first package's mailNo becomes the waybill number. Its extendProps.printData becomes
        /// the print data.
        /// </summary>
        public class Package
        {
            public PackageExtendProps extendProps { get; set; }
            public string mailNo { get; set; }
            public string merchantPackageCode { get; set; }
            public List<object> subMailNoRelationList { get; set; }
        }

        public class PackageExtendProps
        {
            public string areaTag { get; set; }
            public string printData { get; set; }
        }
    }
}

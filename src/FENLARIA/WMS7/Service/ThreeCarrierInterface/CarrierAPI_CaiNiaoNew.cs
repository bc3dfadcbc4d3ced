/*
 * Overrides a print-capable carrier proxy to request a waybill and its cloud-print data through
 * the "cainiao.waybill.ii.get" method, and to build the print command for it. ConvertOtherInfo
 * rewrites the order JSON in args.Data. MakeSign packs that JSON and the credentials into the
 * shared param dictionary and signs it with MD5. BuilderBodyParam then adds the signature to that
 * same dictionary, so MakeSign must run first. ParseWebResponse joins the waybill code and print
 * data with "@AND@", and BuildResponse splits them apart again.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Proxy.ApiClientEx;
using SCM.WMS7.Service.ThreeCarrierInterface;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using SCM.WMS7.Service.ThreeCarrierInterface.TS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using FENLARIA.WMS7.DTO;
using FENLARIA.WMS7.DTO.Api;
using FENLARIA.WMS7.DTO.Enum;
using FENLARIA.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using FENLARIA.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using FENLARIA.WMS7.Service.ThreeCarrierInterface.TS;

namespace FENLARIA.WMS7.Service.ThreeCarrierInterface
{
    public class CarrierApi_CaiNiaoNew :
        ThreeCarrierInterfaceAPIPrintProxy
    {
        /// <summary>核心指令 </summary>
        private readonly string method;

        private readonly string printMethod;

        private readonly string tokenMethod;

        /// <summary>订单处理成功结构类 </summary>
        private waybill_apply_new_cols res;

        /// <summary>参数字典 </summary>
        private Dictionary<string, string> param;
        /// <summary>
        /// Shape of the print command serialized by BuilderRequestPrintStr: cmd, requestID and
        /// version sit at the top level, and the job itself sits in task.
        /// </summary>
        public class CaiNiaoPrintData
        {
            public string cmd { get; set; }

            public string requestID { get; set; }

            public string version { get; set; }
            public CaiNiaoPrintTask task { get; set; }
        }

        /// <summary>
        /// The print job inside the command; BuilderRequestPrintStr always turns preview off and
        /// adds exactly one document.
        /// </summary>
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
        /// Fixes the API method name that MakeSign puts into the signed parameters.
        /// </summary>
        public CarrierApi_CaiNiaoNew(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            method = "cainiao.waybill.ii.get";
        }

        /// <summary>返回的对象 </summary>
        public override object ResponseData
        {
            get
            {
                // resResponse comes from the base class; only its WayBill value is exposed,
                // wrapped in an object with a single data property.
                return new { data = resResponse.WayBill };
            }
        }

        /// <summary>加密方式 </summary>
        protected override EncryptType EncryptType => EncryptType.MD5;

        /// <summary>编码方式 </summary>
        protected override EncodeType EncodeType => EncodeType.Hex;

        /// <summary>时间戳方式 </summary>
        protected override TSType TSType => TSType.DateTime;

        /// <summary>请求端口号 </summary>
        protected override string Port => "13528";

        protected override HttpBaseInfo SetHttpInfo()
        {
            return new HttpBaseInfo
            {
                Url = CarrierInterface.CARRIER_INTERFACE_URL,
                Method = HttpMethod.Post
            };
        }

        /// <summary>
        /// Parses the order JSON dynamically, rounds each order's item counts, volume and weight to
        /// whole numbers, and writes the JSON back to args.Data. Going through decimal accepts both
        /// strings and numbers, and Convert.ToInt32 rounds halves to even: 2.5 becomes 2, 3.5
        /// becomes 4 and 1.2 becomes 1.
        /// </summary>
        protected override void ConvertOtherInfo(Args args)
        {
            var orderModel = JsonEx.JsonConvert.DeserializeObject<dynamic>(args.Data);

            foreach (var item in orderModel.trade_order_info_dtos)
            {
                if (item.package_info != null)
                {
                    if (item.package_info.items != null)
                    {
                        foreach (var i in item.package_info.items)
                        {
                            i.count = Convert.ToInt32(Convert.ToDecimal(i.count.ToString()));
                        }
                    }
                    // The null checks skip an absent volume or weight, so only fields present in
                    // the JSON are converted.
                    if (item.package_info.volume != null)
                    {
                        item.package_info.volume = Convert.ToInt32(Convert.ToDecimal(item.package_info.volume.ToString()));
                    }
                    if (item.package_info.weight != null)
                    {
                        item.package_info.weight = Convert.ToInt32(Convert.ToDecimal(item.package_info.weight.ToString()));
                    }
                }

                // An order whose template URL is missing, null or only whitespace gets a fixed
                // standard template URL, so every order carries one.
                if (item.template_url == null || string.IsNullOrWhiteSpace(item.template_url.ToString()))
                {
                    item.template_url = "http://cloudprint.cainiao.com/cloudprint/template/getStandardTemplate.json?template_id=701&version=137";
                }
            }
            // The rewritten JSON replaces args.Data. MakeSign reads args.Data, so the signature
            // covers whatever it holds when MakeSign runs.
            args.Data = JsonEx.JsonConvert.JsonSerializer(orderModel);
        }

        /// <summary>
        /// 参数字典，再次构建
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        protected override Dictionary<string, string> BuilderBodyParam(Args args)
        {
            //由于签名使用，前面使用了排序后不影响签名
            param.Add("sign", args.Sign);
            // Returns the dictionary that MakeSign built, now including "sign". It is null until
            // MakeSign has run, and a second call on the same dictionary throws because Add
            // rejects the existing "sign" key.
            return param;
        }

        protected override Dictionary<string, string> BuilderPrintBodyParam(Args args)
        {
            return null;
        }

        protected override string GetOriginalPrintSignStr(Args args)
        {
            return null;
        }

        protected override void Check()
        {
            // Rejects the order before sending when the partner record from orderCache has neither
            // a phone nor a fax value; either one alone is enough.
            var partner = orderCache.GetParter();
            if (string.IsNullOrWhiteSpace(partner.CUSTOMER_PHONE) && string.IsNullOrWhiteSpace(partner.CUSTOMER_FAX))
            {
                throw new BusinessException("收件人-电话与手机,必填一个!");
            }
        }

        protected override Result<string> ParseWebResponse(string response)
        {
            Modules modules = new Modules();
            bool flag = true;
            // The parsed reply is also kept in the res field.
            res = JsonEx.JsonConvert.DeserializeObject<waybill_apply_new_cols>(response);
            if (res.error_response != null)
            {
                flag = false;
            }
            else
            {
                modules = res.cainiao_waybill_ii_get_response.modules;
            }
            return new Result<string>
            {
                data = flag ? modules.waybill_cloud_print_response.FirstOrDefault()?.waybill_code+"@AND@"+modules.waybill_cloud_print_response.FirstOrDefault()?.print_data : "",
                flag = flag,
                msg = !flag ? JsonEx.JsonConvert.JsonSerializer(res?.error_response) : ""
            };
        }

        protected override string GetOriginalSignStr(Args args)
        {
            return null;
        }
        /// <summary>
        /// Index 0 is the waybill and index 1 the print data; empty pieces are kept by the
        /// split, so a missing waybill code or print data leaves its index empty.
        /// </summary>
        protected override CarrierInterfaceResponse BuildResponse(string wayBill)
        {
            // Each Split call parses the same string. For "W1@AND@P", WayBill and
            // WayBillResult.data get "W1", while msg and PrintInfo both get "P". A string without
            // the separator has only index 0, so reading index 1 throws. Print data that itself
            // contains "@AND@" is cut at the first occurrence.
            var carrierInterfaceResponse = new CarrierInterfaceResponse
            {
                CarrierInterfaceId = "CAINIAO",
                WayBill = wayBill.Split(new string[] { "@AND@" }, StringSplitOptions.None).ToList()[0],
                UdfSetingDto = Request.ReportValueInfo,
                WayBillResult = new Result<string>
                {
                    flag = true,
                    data = wayBill.Split(new string[] { "@AND@" }, StringSplitOptions.None).ToList()[0],
                    msg = wayBill.Split(new string[] { "@AND@" }, StringSplitOptions.None).ToList()[1]
                },
                PrintInfo = wayBill.Split(new string[] { "@AND@" }, StringSplitOptions.None).ToList()[1],
            };
            return carrierInterfaceResponse;
        }

        /// <summary>
        /// 字典排序
        /// </summary>
        public static SortedDictionary<string, object> KeySort(JObject obj)
        {
            // Recursively copies a JSON object into SortedDictionary instances ordered by the
            // default string comparer. Plain values are kept as they are, and nested objects are
            // sorted the same way.
            SortedDictionary<string, object> sort = new SortedDictionary<string, object>();
            foreach (var item in obj)
            {
                if (item.Value is JValue)
                {
                    sort.Add(item.Key, item.Value);
                }
                else if (item.Value is JObject)
                {
                    sort.Add(item.Key, KeySort((JObject)item.Value));
                }
                else if (item.Value is JArray)
                {
                    // An array becomes an array of sorted dictionaries when every element is an
                    // object. If any element is not an object, only the non-object elements are
                    // kept as a list and the objects are dropped: for [1, {"b":2}] the key maps to
                    // a list holding just 1.
                    var arr = new SortedDictionary<string, object>[item.Value.Count()];
                    var norrs = new List<object>();
                    for (var i = 0; i < item.Value.Count(); i++)
                    {
                        if (item.Value[i] is JObject)
                        {
                            arr[i] = KeySort((JObject)item.Value[i]);
                        }
                        else
                        {
                            norrs.Add(item.Value[i]);
                        }

                    }
                    if (norrs.Any())
                    {
                        sort.Add(item.Key, norrs);
                    }
                    else
                    {
                        sort.Add(item.Key, arr);
                    }

                }
            }

            return sort;
        }

        /// <summary>
        /// 初始化签名
        /// </summary>
        /// <param name="encrypt">加密方式</param>
        /// <param name="encode">编码方式</param>
        protected override void InitSign(IEncrypt encrypt, IEncode encode)
        {
            ((HexEncode)encode).Type = HexType.X;
        }

        /// <summary>
        /// 组装签名算法
        /// </summary>
        protected override string MakeSign()
        {
            // Builds a fresh dictionary on each call and stores it in the param field for
            // BuilderBodyParam. The order JSON, credentials, timestamp and the fixed format,
            // version and sign-method values all go into the signature.
            param = new Dictionary<string, string>();
            param.Add("param_waybill_cloud_print_apply_new_request", args.Data);
            param.Add("app_key", args.Common.AppKey);
            param.Add("method", method);
            param.Add("session", args.Common.CustomerPwd);
            param.Add("timestamp", args.TS);
            param.Add("format", "json");
            param.Add("v", "2.0");
            param.Add("sign_method", "md5");
            // The secret is taken from args.Common.CustomerName and is not itself added to the
            // parameters.
            var secret = args.Common.CustomerName;
            var sign = CreateSign(param, secret);
            return sign;
        }

        private static string CreateSign(IDictionary<string, string> parameters, string secret)
        {
            // Removes any existing "sign" entry so the signature never covers itself; this changes
            // the dictionary the caller passed in.
            parameters.Remove("sign");
            // Sorting by key gives a fixed order. With secret "S" and parameters b="2", a="1",
            // c="", the signed string is "Sa1b2S", because pairs with an empty key or value are
            // skipped.
            var dem = new SortedDictionary<string, string>(parameters).GetEnumerator();
            var sb = new StringBuilder(secret);
            while (dem.MoveNext())
            {
                var key = dem.Current.Key;
                var value = dem.Current.Value;
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    sb.Append(key).Append(value);
                }
            }
            sb.Append(secret);

            var md5 = MD5.Create();

            var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // "X" formats a byte as uppercase hex without padding, so 0x0A gives "A" and a "0"
                // is prepended. Every byte becomes two characters and the result is 32 uppercase
                // hex digits.
                var hex = bytes[i].ToString("X");
                if (hex.Length == 1)
                {
                    builder.Append("0");
                }
                builder.Append(hex);
            }
            var sign = builder.ToString();
            return sign;
        }
        protected override WaybillPrintType PrintType => WaybillPrintType.CainiaoWebPrint;
        protected override string BuilderRequestPrintStr(string printName, string printTemplateUrl, string wayBill, string printInfo)
        {
            // With no report info or an empty SUB_ORDER, the document carries no custom UDF block.
            string subOrder = this.interfaceRequest.ReportValueInfo?.SUB_ORDER;

            CaiNiaoPrintData printData = new CaiNiaoPrintData();
            // requestID and taskID are new GUIDs in "N" format (32 hex digits without hyphens), so
            // every call produces a distinct command.
            printData.requestID = System.Guid.NewGuid().ToString("N");
            printData.cmd = "print";
            printData.version = "1.0";
            printData.task = new CaiNiaoPrintTask();
            printData.task.taskID = System.Guid.NewGuid().ToString("N"); ;
            printData.task.printer = printName;
            printData.task.notifyMode = "allInOne";
            printData.task.previewType = "pdf";
            printData.task.preview = false;
            printData.task.documents = new List<PrintDocuments>();

            PrintDocuments document = new PrintDocuments();
            PrintContents contents = new PrintContents();
            if (!string.IsNullOrEmpty(subOrder))
            {
                // SUB_ORDER is parsed as JSON, and its skuname, sku_xn, sku_remark, skunum and
                // TemplateURL properties are copied into the custom print data.
                dynamic customUdf = JsonEx.JsonConvert.DeserializeObject<dynamic>(subOrder);//动态获取自定义UDF整理参数返回
                contents.CustomUdf = new CustomUdfPrintData
                {
                    data = new CustomUdfPrintDataBody
                    {
                        sku_name = customUdf.skuname,
                        sku_xn = customUdf.sku_xn,
                        sku_remark = customUdf.sku_remark,
                        sku_num = customUdf.skunum
                    },
                    templateURL = customUdf.TemplateURL
                };
            }
            // The carrier's print data goes into the contents unchanged, and the waybill code
            // becomes the document ID.
            contents.@params = printInfo;
            document.documentID = wayBill;
            document.contents = new List<PrintContents>() { contents };
            printData.task.documents.Add(document);

            // Null properties are omitted, so an absent CustomUdf does not appear. The Replace
            // then strips every "@" from the whole JSON text, including any inside the printer
            // name, waybill or print data.
            var settings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };
            return JsonConvert.SerializeObject(printData, settings).Replace("@", "");
        }
    }
}

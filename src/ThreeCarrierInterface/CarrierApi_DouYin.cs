/*
 * Requests waybill numbers, print data and access tokens for shipping orders from the Douyin
 * e-commerce logistics open API. Each call posts the form fields app_key, method (the path with
 * '/' turned into '.'), access_token, param_json, timestamp, v and sign. The sign is the MD5 hex
 * digest of the app secret, then each field name followed by its value, then the app secret again;
 * inside it, param_json is re-serialised with its keys sorted. The base class drives waybill
 * creation through the overrides here: ConvertOtherInfo tidies the request JSON,
 * GetOriginalSignStr builds the sign text, BuilderBodyParam builds the form and ParseWebResponse
 * reads the result. Print and AuthorizeToken call GetDouYinWebResponse directly; Print stores
 * print data in resResponse.PrintInfo, and BuilderRequestPrintStr later turns that into a print
 * command.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using SCM.WMS7.Service.ThreeCarrierInterface.TS;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static SCM.WMS7.Service.ThreeCarrierInterface.ThreeCarrierInterfaceAPIProxy;
using JsonConvert = Quantum.FrameWorkCore.JsonEx.JsonConvert;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 抖音电商
    /// </summary>
    public class CarrierApi_DouYin : ThreeCarrierInterfaceAPIPrintProxy, IThreeCarrierECommercePlatformAuth
    {
        /// <summary>
        /// Each method is a path appended to CARRIER_INTERFACE_URL, and with '/' replaced by '.' it
        /// becomes the signed method value; for example "logistics/newCreateOrder" becomes
        /// "logistics.newCreateOrder".
        /// </summary>
        private readonly string method;
        private readonly string printMethod;
        private readonly string tokenMethod;
        /// <summary>
        /// Set on every ParseWebResponse call, so it holds the last parsed waybill-creation reply.
        /// </summary>
        private  DouYinReponse<DouYinWayBillNoResponse> res;
        /// <summary>
        /// Print registers this through a Lazy under "RESPONSE", so the waybill is read when the
        /// value is first used, not when Print runs.
        /// </summary>
        public override object ResponseData { get { return new { waybill = resResponse.WayBill }; } }
        private readonly ICache cache = CacheManager.GetCache();
        private const string DOUYIN_ACCESSTOKEN = "WAYBILLNO_DOUYIN_ACCESSTOKEN";
        private const string DOUYIN_REFRESHTOKEN = "WAYBILLNO_DOUYIN_REFRESHTOKEN";
        /// <summary>
        /// token有效期6小时
        /// </summary>
        private const int DOUYIN_TOKEN_EXPIRE = 6 * 60 * 60;

        /// <summary>
        /// Only the three API paths are fixed here; credentials, version and the authorisation code
        /// arrive later in the args built by the base class.
        /// </summary>
        public CarrierApi_DouYin(IWmsWorkContext unity) : base(unity)
        {
            tokenMethod = "token/create";
            method = "logistics/newCreateOrder";
            printMethod = "logistics/waybillApply";
        }

        protected override string Port { get { return "13888"; } }
        protected override WaybillPrintType PrintType
        {
            get
            {
                return WaybillPrintType.POST;
            }
        }

        /// <summary>
        /// Together with EncodeType and InitSign, this makes Sign return the MD5 digest of the sign
        /// text written as hex.
        /// </summary>
        protected override EncryptType EncryptType { get { return EncryptType.MD5; } }
        protected override EncodeType EncodeType { get { return EncodeType.Hex; } }
        /// <summary>
        /// args.TS feeds both the timestamp form field and the sign text, so the two always carry
        /// the same value within one call.
        /// </summary>
        protected override TSType TSType { get { return TSType.DateTime; } }

        /// <summary>
        /// The cast assumes EncodeType.Hex yields a HexEncode; any other encoder would throw
        /// InvalidCastException here.
        /// </summary>
        protected override void InitSign(IEncrypt encrypt, IEncode encode)
        {
            ((HexEncode)encode).Type = HexType.x2;
        }

        /// <summary>
        /// GetCommonArgs relies on this type: its 'as' cast returns null for any other CommonArgs,
        /// and reading common.v or common.code would then throw.
        /// </summary>
        protected override CommonArgs CreateCommonArgs()
        {
            return new DouYinCommonArgs();
        }

        /// <summary>
        /// v is the API version placed in both the sign text and the form; code is the
        /// authorisation code that GetToken exchanges for a token.
        /// </summary>
        protected class DouYinCommonArgs : CommonArgs
        {
            public string v { get; set; }
            public string code { get; set; }
            public DouYinCommonArgs()
            {
            }
        }

        private DouYinCommonArgs GetCommonArgs(CommonArgs args)
        {
            return args as DouYinCommonArgs;
        }

        /// <summary>
        /// Adds five days to the token lifetime; for example, with DOUYIN_TOKEN_EXPIRE (21600
        /// seconds) the result is six hours plus five days from now.
        /// </summary>
        private DateTime GetRefreshTokenExpireDate(int tokenExpires)
        {
            return DateTime.Now.AddSeconds( tokenExpires + 5 * 24 * 60 * 60);
        }

        /// <summary>
        /// 抖音授权: exchanges the authorisation code for an access token, uses it for this
        /// instance and records it on the carrier interface (CIS_UDF1, expiry in CIS_UDF2).
        /// </summary>
        public void AuthorizeToken()
        {
            // GetToken throws on any failure, so nothing is recorded unless the token was
            // obtained. Storing it in args.Common makes later calls on this instance send the new
            // token. The recorded expiry is now plus expires_in seconds.
            DouYinReponse<DouYinToken> token = GetToken(args);
            args.Common.AccessToken = token.data.access_token;
            new ThreeCarrierECommercePlatformAuthManager(unity).RecordToken(CarrierInterface, token.data.access_token, DateTime.Now.AddSeconds(token.data.expires_in));
        }

        /// <summary>
        /// 获取token
        /// </summary>
        private DouYinReponse<DouYinToken> GetToken(Args args)
        {
            // Passing null as param makes GetDouYinWebResponse build and sign the form from
            // DouYinTokenParam. The form's access_token is whatever args.Common currently holds.
            var common = GetCommonArgs(args.Common);
            var param = new DouYinTokenParam { grant_type = "authorization_code", code = common.code };
            var response = GetDouYinWebResponse(args, null, param, tokenMethod, "code_token");
            if (string.IsNullOrWhiteSpace(response))
            {
                throw new BusinessException("获取抖音CodeToken结果为空");
            }
            var tokenRes = JsonConvert.DeserializeObject<DouYinReponse<DouYinToken>>(response);
            if (tokenRes == null)
            {
                throw new BusinessException("获取抖音CodeToken序列化失败,[" + response + "],请检查！");
            }
            // A non-zero err_no means failure. Each error message includes the raw response text.
            if (tokenRes.err_no != 0)
            {
                throw new BusinessException("获取抖音CodeToken失败,[" + response + "],请检查！");
            }
            return tokenRes;
        }

        /// <summary>
        /// Rewrites args.Data in place. The sign text and the param_json field both read args.Data,
        /// so both must see the rewritten text. A null order_infos or items list throws
        /// NullReferenceException.
        /// </summary>
        protected override void ConvertOtherInfo(Args args)
        {
            var req = JsonConvert.DeserializeObject<WaybillNoRequest>(args.Data);
            foreach (var item in req.order_infos)
            {
                // Only one trailing "A" is removed: "12345A" becomes "12345", and "12345AA"
                // becomes "12345A".
                if (item.order_id.EndsWith("A"))
                {
                    item.order_id = item.order_id.Substring(0, item.order_id.Length - 1);
                }
                item.items.ForEach(n =>
                {
                    // Unparseable counts become "0". Convert.ToInt32 rounds halves to even, so
                    // "2.0" gives "2", "2.5" gives "2" and "2.6" gives "3".
                    decimal d = 0;
                    decimal.TryParse(n.item_count, out d);
                    n.item_count =Convert.ToInt32(d).ToString();
                });
            }
            args.Data = JsonConvert.JsonSerializer(req, false);
        }

        /// <summary>
        /// Works in two modes. A non-null param is sent as-is, which is how Print sends its form,
        /// already signed with PrintArgs.Sign. With a null param, the form and its sign are built
        /// here from sortModel. The sign text uses the key-sorted JSON, while param_json carries
        /// the unsorted serialisation.
        /// </summary>
        private string GetDouYinWebResponse(Args args, Dictionary<string, string> param, object sortModel, string method, string tips = "")
        {
            LogEx.LogInfo("订单[" + orderCache?.GetOrder()?.SHIPPING_ORDER_ID + "]获取" + tips + "开始");
            var common = GetCommonArgs(args.Common);
            Dictionary<string, string> dic = null;
            if (param == null)
            {
                var param_param = JsonConvert.JsonSerializer(sortModel, false);
                string args_param = Newtonsoft.Json.JsonConvert.SerializeObject(KeySort(JObject.Parse(param_param)));
                // For a token call the text reads: secret, "app_key", key, "methodtoken.create",
                // "param_json{...sorted...}", "timestamp", ts, "v", version, secret. The order of
                // names and the secret at both ends must match what the API checks.
                var strforsign = args.Common.AppSecret  + "app_key" + args.Common.AppKey 
                    + "method" + method.Replace('/', '.')
                    + "param_json" + args_param + "timestamp" + args.TS + "v" + common.v + args.Common.AppSecret;
                var signature = Sign(strforsign);
                dic = new Dictionary<string, string>
                {
                    { "app_key",args.Common.AppKey}
                    ,{ "method",method.Replace('/', '.')}
                    ,{ "access_token",args.Common.AccessToken}
                    ,{ "param_json",param_param}
                    ,{ "timestamp",args.TS}
                    ,{ "v",common.v}
                    ,{ "sign",signature }
                };
            }
            else
            {
                dic = param;
            }
            var url = CarrierInterface.CARRIER_INTERFACE_URL + method;
            string CarrierInterfaceName = CarrierInterface.CARRIER_INTERFACE_NAME;
            url = String.IsNullOrEmpty(url) ? args.HttpInfo.Url : url;
            LogEx.LogInfo(CarrierInterfaceName + "接口地址:" + url);
            LogEx.LogInfo(CarrierInterfaceName + "接口参数:" + String.Join(",", dic.Select(n => { return n.Key + "=" + n.Value; })));

            // The request is a POST only when HttpInfo.Method is Post, which SetHttpInfo sets. The
            // dictionary is sent form-urlencoded in UTF-8.
            var webResponse = HttpRequestHelper.GetWebResponse(url, dic, args.HttpInfo.Method == System.Net.Http.HttpMethod.Post, args.HttpInfo.NeedEncodeURI, "application/x-www-form-urlencoded;charset=utf-8");
            LogEx.LogInfo(CarrierInterfaceName + "接口返回数据:" + webResponse);



            LogEx.LogInfo("订单[" + orderCache?.GetOrder()?.SHIPPING_ORDER_ID + "]获取" + tips + "结束");
            return webResponse;
        }
        /// <summary>
        /// A fresh encrypter and encoder are created and set up through InitSign on every call, so
        /// no hashing state carries over between signatures.
        /// </summary>
        private string Sign(string originalStr)
        {
            //md5加密
            var encrypt = SignBuilder.CreateEncrypt(EncryptType);
            var encode = SignBuilder.CreateEncode(EncodeType);
            InitSign(encrypt, encode);
            return encode.Encode(encrypt.Encrypt(originalStr));
        }

        /// <summary>
        /// BuildPrintArgs fills PrintArgs, whose Sign is used in the form from
        /// BuilderPrintBodyParam. The reply must contain at least one waybill_infos entry,
        /// otherwise this throws. The parsed data, extended with printparams, is then stored as
        /// JSON in resResponse.PrintInfo for BuilderRequestPrintStr.
        /// </summary>
        public override void Print()
        {
            AddReplaceObjs("RESPONSE", new Lazy<object>(() => ResponseData));
            // Only the base URL goes here; GetDouYinWebResponse appends printMethod itself.
            args.HttpInfo.Url = CarrierInterface.CARRIER_INTERFACE_URL;
            BuildPrintArgs();
            var response = GetDouYinWebResponse(PrintArgs, BuilderPrintBodyParam(PrintArgs), null, printMethod, "print");
            if (string.IsNullOrWhiteSpace(response))
            {
                throw new BusinessException("获取抖音Print结果为空");
            }
            var printRes = JsonConvert.DeserializeObject<DouYinReponse<DouYinPrintResponse>>(response);
            if (printRes == null)
            {
                throw new BusinessException("获取抖音Print序列化失败,[" + response + "],请检查！");
            }
            if ((printRes.data == null || printRes.data.waybill_infos == null || !printRes.data.waybill_infos.Any()))
            {
                throw new BusinessException("获取抖音Print获取打印失败,[" + response + "],请检查！");
            }

            // This signs a separate logistics.getShopKey call with an empty param_json and version
            // 2; "v" + 2 gives "v2". It uses args, not PrintArgs, for the timestamp and
            // credentials.
            var strforsign = args.Common.AppSecret + "app_key" + args.Common.AppKey 
                + "methodlogistics.getShopKey" + "param_json{}"
                + "timestamp" + args.TS + "v" + 2 + args.Common.AppSecret;

            // The query string repeats the signed values in the same order, with the matching
            // signature at the end; the print command later sends it as params.
            printRes.data.printparams = "access_token=" + args.Common.AccessToken + "&app_key=" + args.Common.AppKey
                + "&method=logistics.getShopKey&param_json={}&timestamp=" + args.TS + "&v=2&sign=" + Sign(strforsign);


            resResponse.PrintInfo = JsonConvert.JsonSerializer(printRes.data, false);

            LogEx.LogInfo("订单[" + orderCache?.GetOrder()?.SHIPPING_ORDER_ID + "]抖音打印返回信息：" + resResponse.PrintInfo);
        }

        /// <summary>
        /// args.Sign comes from the base class, computed from GetOriginalSignStr. param_json is
        /// args.Data as rewritten by ConvertOtherInfo.
        /// </summary>
        protected override Dictionary<string, string> BuilderBodyParam(Args args)
        {
            var common = GetCommonArgs(args.Common);
            Dictionary<string, string> dic = new Dictionary<string, string>
                                             {
                                                 { "app_key",args.Common.AppKey}
                                                ,{ "method",method.Replace('/', '.')}
                                                ,{ "access_token",args.Common.AccessToken}
                                                ,{ "param_json",args.Data}
                                                ,{ "timestamp",args.TS}
                                                ,{ "v",common.v}
                                                ,{ "sign",args.Sign }
                                             };
            return dic;
        }

        protected override HttpBaseInfo SetHttpInfo()
        {
            return new HttpBaseInfo()
            {
                Url = CarrierInterface.CARRIER_INTERFACE_URL + method,
                Method = System.Net.Http.HttpMethod.Post
            };
        }

        /// <summary>
        /// Same seven fields as BuilderBodyParam, but with the waybillApply method, so the sign
        /// must come from GetOriginalPrintSignStr.
        /// </summary>
        protected override Dictionary<string, string> BuilderPrintBodyParam(Args args)
        {
            var common = GetCommonArgs(args.Common);
            Dictionary<string, string> dic = new Dictionary<string, string>
                                             {
                                                 { "app_key" ,args.Common.AppKey}
                                                ,{ "method" ,printMethod.Replace('/', '.')}
                                                ,{ "access_token" ,args.Common.AccessToken}
                                                ,{ "param_json" ,args.Data}
                                                ,{ "timestamp" ,args.TS}
                                                ,{ "v" ,common.v}
                                                ,{ "sign" ,args.Sign }
                                             };
            return dic;
        }

        protected override void PrepareOtherPrintInfo(Args args)
        {
        }

        protected override string GetOriginalPrintSignStr(Args args)
        {
            var common = GetCommonArgs(args.Common);
            //构造签名校验串 appSecret + param1 + value1 param2 + value2 paramN + valueN +appSecret 将所有参数和值的字符串拼接起来, 记得要注意加上分隔符(比如 &),然后在首尾加上appSecret
            string args_param = Newtonsoft.Json.JsonConvert.SerializeObject(KeySort(JObject.Parse(args.Data)));
            return args.Common.AppSecret + "app_key" + args.Common.AppKey + "method" + printMethod.Replace('/', '.') + "param_json" + args_param + "timestamp" + args.TS + "v" + common.v + args.Common.AppSecret;
        }
        protected override string GetOriginalSignStr(Args args)
        {
            var common = GetCommonArgs(args.Common);
            //构造签名校验串 appSecret + param1 + value1 param2 + value2 paramN + valueN +appSecret 将所有参数和值的字符串拼接起来, 记得要注意加上分隔符(比如 &),然后在首尾加上appSecret
            string args_param = Newtonsoft.Json.JsonConvert.SerializeObject(KeySort(JObject.Parse(args.Data)));
            return args.Common.AppSecret + "app_key" + args.Common.AppKey + "method" + method.Replace('/', '.') + "param_json" + args_param + "timestamp" + args.TS + "v" + common.v + args.Common.AppSecret;

        }

        /// <summary>
        /// 将参数按照字母：ASCII排序
        /// </summary>
        public static SortedDictionary<string, object> KeySort(JObject obj)
        {
            var _content = new SortedDictionary<string, object>();
            foreach (var item in obj)
            {
                if (item.Value is JValue) { _content.Add(item.Key, item.Value); }
                else if (item.Value is JObject) { _content.Add(item.Key, KeySort((JObject)item.Value)); }
                else if (item.Value is JArray)
                {
                    // Arrays become object[] and keep their element order; an array nested
                    // directly inside an array stays a JArray with its keys unsorted.
                    var _temp = new object[item.Value.Count()];
                    for (int i = 0; i < item.Value.Count(); i++)
                    {
                        // JObject elements are sorted by key; other elements are kept as they are.
                        _temp[i] = item.Value[i] is JObject ? (object)KeySort((JObject)item.Value[i]) : item.Value[i];
                    }
                    _content.Add(item.Key, _temp);
                }
            }
            return _content;
        }

        /// <summary>
        /// flag is true only when err_no is 0 and err_infos is empty or null. data is the first
        /// ebill's track_no. msg prefers the first error's err_msg and falls back to message. A
        /// null reply or a null data with err_no 0 throws NullReferenceException.
        /// </summary>
        protected override Result<string> ParseWebResponse(string response)
        {
            res = JsonConvert.DeserializeObject<DouYinReponse<DouYinWayBillNoResponse>>(response);
            return new Result<string>
            {
                flag = res.err_no == 0 && (res.data.err_infos == null || !res.data.err_infos.Any()),
                data = res.data?.ebill_infos?.FirstOrDefault()?.track_no,
                msg = string.IsNullOrEmpty(res.data?.err_infos?.FirstOrDefault()?.err_msg) ? res.message : res.data?.err_infos?.FirstOrDefault()?.err_msg
            };
        }


        /// <summary>
        /// printInfo is the JSON that Print stored. Only the first waybill_infos entry is used, and
        /// its print_data and sign become encryptedData and signature. The request and task IDs are
        /// new GUIDs in "N" format, 32 hex digits with no hyphens.
        /// </summary>
        protected override string BuilderRequestPrintStr(string printName, string printTemplateUrl, string wayBill, string printInfo)
        {
            dynamic param = JsonConvert.DeserializeObject<object>(printInfo);
            var _param = param.waybill_infos[0];
            var dynamicType = new
            {
                printparams = param.printparams,
                encryptedData = _param.print_data,
                signature = _param.sign
            };

            var dataStr = new DouYinPrintData
            {
                requestID = Guid.NewGuid().ToString("N"),
                cmd = "print",
                version = "1.0",
                task = new PrintTask
                {
                    taskID = Guid.NewGuid().ToString("N"),
                    printer = printName,
                    documents = new List<PrintDocuments>
                    {
                       new PrintDocuments
                       {
                           documentID = wayBill,
                           contents = new List<PrintContents>
                           {
                            new PrintContents
                            {
                                @params = dynamicType.printparams,
                                signature = dynamicType.signature,
                                encryptedData = dynamicType.encryptedData,
                                templateURL = printTemplateUrl
                            }
                           }
                       }
                    }
                }
            };
            // Null properties are left out of the command rather than written as null.
            var setting = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
            var requestStr = Newtonsoft.Json.JsonConvert.SerializeObject(dataStr, setting);
            // Removes every '@' in the serialised text, including any inside values.
            return requestStr.Replace("@", "");
        }

    }

    /// <summary>
    /// Common reply envelope for token, waybill and print calls; GetToken and ParseWebResponse
    /// treat err_no 0 as success.
    /// </summary>
    public class DouYinReponse<T>
    {
        public T data { get; set; }
        /// <summary>
        /// 返回码
        /// </summary>
        public int err_no { get; set; }
        public string log_id { get; set; }
        /// <summary>
        /// 返回信息
        /// </summary>
        public string message { get; set; }
    }

    public class DouYinToken
    {
        public string access_token { get; set; }
        /// <summary>
        /// 过期时间
        /// </summary>
        public int expires_in { get; set; }
        public string refresh_token { get; set; }
        public string scope { get; set; }
        /// <summary>
        /// 商家id
        /// </summary>
        public string shop_id { get; set; }
        public string shop_name { get; set; }


    }

    /// <summary>
    /// Serialised as the token call's param_json; GetToken sets only code and grant_type.
    /// </summary>
    public class DouYinTokenParam
    {
        public string code { get; set; }
        public string grant_type { get; set; }
        public string shop_id { get; set; }
        public string test_shop { get; set; }
    }
    public class DouYinRefreshToken
    {
        public string grant_type { get; set; }
        public string refresh_token { get; set; }
    }

    public class ShopNetsite
    {
        public string logistics_code { get; set; }
    }

    /// <summary>
    /// Shape that ConvertOtherInfo reads args.Data into and writes back; JSON properties not
    /// declared on these classes are not carried into the rewritten text.
    /// </summary>
    public class WaybillNoRequest
    {
        public sender_info sender_info { get; set; }
        public string logistics_code { get; set; }
        public List<order_infos> order_infos { get; set; }
        public string user_id { get; set; }
        public string order_channel { get; set; }
        public delivery_req delivery_req { get; set; }

    }
    public class delivery_req
    {
        public string is_center_delivery { get; set; }
        public string is_pickup_self { get; set; }
    }

    /// <summary>
    /// order_id may end in "A", which ConvertOtherInfo strips before sending.
    /// </summary>
    public class order_infos
    {
        public string order_id { get; set; }
        public string pack_id { get; set; }
        public List<service_list> service_list { get; set; }
        public string product_type { get; set; }
        /// <summary>
        /// 付款方式
        /// </summary>
        public string pay_method { get; set; }
        /// <summary>
        /// 订单金额
        /// </summary>
        public string pay_amount { get; set; }
        public pod_model_address pod_model_address { get; set; }
        public receiver_info receiver_info { get; set; }
        public List<items> items { get; set; }
        public string sender_fetch_time { get; set; }
        public string is_sign_back { get; set; }
        public string remark { get; set; }
        public string extra { get; set; }
        public decimal? total_pack_count { get; set; }
        public string total_weight { get; set; }
        public string total_length { get; set; }
        public string total_width { get; set; }
        public string total_height { get; set; }
        public string volume { get; set; }


    }

    /// <summary>
    /// item_count is a string, but ConvertOtherInfo always rewrites it to a whole number.
    /// </summary>
    public class items
    {
        public string item_name { get; set; }
        public string item_specs { get; set; }
        public string item_count { get; set; }
        public string item_volume { get; set; }
        public string item_weight { get; set; }
        public string item_net_weight { get; set; }
    }

    public class receiver_info
    {
        public address address { get; set; }
        public contact contact { get; set; }
    }
}

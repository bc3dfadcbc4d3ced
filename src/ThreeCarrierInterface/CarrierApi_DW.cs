/*
 * Requests a waybill number and then print data for an order from one carrier's HTTP API. For each
 * call, the request JSON in args.Data is deserialized, stamped with args.TS and turned into a sign
 * string. That string is built from sorted, URL-encoded key=value pairs followed by the app
 * secret. The signed model is then posted as a single "postdata" JSON field. The waybill call uses
 * the URL from SetHttpInfo, and PrepareOtherPrintInfo switches args.HttpInfo.Url to the print
 * path. Responses must carry code 200 and data: the waybill number comes back through a Result,
 * and print data is serialized onto resResponse.PrintInfo.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum;
using Quantum.Framework;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using SCM.WMS7.Service.ThreeCarrierInterface.TS;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class CarrierApi_DW : ThreeCarrierInterfacePrintProxy
    {
        /// <summary>
        /// Common args with the extra v and code values; CreateCommonArgs returns this type, so the
        /// as-cast in GetCommonArgs finds it.
        /// </summary>
        protected class DWCommonArgs : ThreeCarrierInterfaceAPIProxy.CommonArgs
        {
            public string v { get; set; }

            public string code { get; set; }
        }

        //写死的单号接口方法
        private readonly string waybillNoMethod;

        /// <summary>
        /// 打印方法
        /// </summary>
        private readonly string printMethod;

        /// <summary>
        /// Last parsed waybill response; each ParseWebResponse call overwrites it.
        /// </summary>
        DWWaybillNoResponse res;

        /// <summary>
        /// Exposes the waybill number kept on resResponse, wrapped in atl&lt;string&gt;.
        /// </summary>
        public override object ResponseData
        {
            get
            {
                return new atl<string>(resResponse.WayBill);
            }
        }

        /// <summary>
        /// Strings given to the base class as special characters for this carrier; each read builds
        /// a new list.
        /// </summary>
        protected override List<string> SpecialChars
        {
            get
            {
                return new List<string> { System.Environment.NewLine, "\\", "\n", "\t" };
            }
        }

        #region 基本信息
        /// <summary>
        /// Only relative paths are stored here; SetHttpInfo and PrepareOtherPrintInfo prefix them
        /// with CarrierInterface.CARRIER_INTERFACE_URL.
        /// </summary>
        public CarrierApi_DW(IWmsWorkContext unity) : base(unity)
        {
            waybillNoMethod = "/order/brand_deliver/logistic_no";//获取运单号方法
            printMethod = "/order/brand_deliver/express_sheet";//物流打印方法
        }

        /// <summary>
        /// Sign settings: the string from GetOriginalSignStr or GetOriginalPrintSignStr is set up
        /// for MD5, hex output and a timestamp-type TS.
        /// </summary>
        protected override EncryptType EncryptType => EncryptType.MD5;

        protected override EncodeType EncodeType => EncodeType.Hex;

        protected override TSType TSType => TSType.TimeStamp;

        protected override WaybillPrintType PrintType => WaybillPrintType.Required;

        /// <summary>
        /// The cast requires the encoder for EncodeType.Hex to be a HexEncode; with X2, a digest
        /// byte 0xAB is written as AB.
        /// </summary>
        protected override void InitSign(IEncrypt encrypt, IEncode encode)
        {
            //初始化编码为大写编码
            ((HexEncode)encode).Type = HexType.X2;
        }

        protected override CommonArgs CreateCommonArgs()
        {
            return new DWCommonArgs();
        }

        /// <summary>
        /// Returns null when args was not produced by CreateCommonArgs.
        /// </summary>
        private DWCommonArgs GetCommonArgs(CommonArgs args)
        {
            return args as DWCommonArgs;
        }

        #endregion

        protected override void ConvertOtherInfo(Args args)
        {

        }

        /// <summary>
        /// Collects sign parameters by reflection from every writable property whose value is
        /// non-null and whose ToString is non-empty, keyed by property name. Value-type properties
        /// such as type are therefore always present (e.g. type=0), while unset strings are
        /// dropped.
        /// </summary>
        private Dictionary<string, object> GetSignDictorys<TDto>(TDto dto)
        {
            PropertyInfo[] propertys = Quantum.FrameWorkCore.Reflection.ReflectionTool.GetPropertyInfosFromCache(dto.GetType());
            Dictionary<string, object> result = new Dictionary<string, object>();

            foreach (PropertyInfo p in propertys)
            {
                if (p.CanWrite)
                {
                    var val = p.GetValue(dto);

                    if (val != null && !string.IsNullOrEmpty(val.ToString()))
                    {
                        result.Add(p.Name, val);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Waybill sign input uses every filled property of the request. BuilderBodyParam also
        /// reads args.TS, so the signed timestamp and the sent timestamp are the same value.
        /// </summary>
        protected override string GetOriginalSignStr(Args args)
        {
            var common = GetCommonArgs(args.Common);
            DWWaybillNoRequest model = JsonConvert.DeserializeObject<DWWaybillNoRequest>(args.Data);
            model.timestamp = Convert.ToInt64(args.TS);
            var dict = GetSignDictorys<DWWaybillNoRequest>(model);
            return GetSign(dict);
        }

        /// <summary>
        /// Keys are sorted with the default string comparer, and each key and value is URL-encoded.
        /// The pairs are joined as key=value with &amp;, and the app secret is appended with no
        /// separator. Example: {timestamp=123, app_key=k} gives "app_key=k&amp;timestamp=123"
        /// followed by the secret. A null or empty dictionary returns an empty string with no
        /// secret.
        /// </summary>
        protected string GetSign(Dictionary<string, object> parameters)
        {
            if (parameters == null || !parameters.Any())
            {
                return string.Empty;
            }
            // 第一步：把字典按Key的字母顺序排序
            parameters = new SortedDictionary<string, object>(parameters)
                .ToDictionary(k => k.Key, v => v.Value);
            Dictionary<string, object> dict2 = new Dictionary<string, object>();
            // 第二步：把所有参数名和参数值串在一起；
            foreach (var item in parameters)
            {
                // Encoding turns & and = inside values into %26 and %3D, so they cannot be read as
                // pair separators.
                string key = ToUrlEncode(item.Key, Encoding.UTF8);
                string value = ToUrlEncode(item.Value.ToString(), Encoding.UTF8);
                dict2.Add(key, value);
            }
            List<string> list = new List<string>();

            foreach (var item in dict2)
            {
                list.Add(string.Format("{0}={1}", item.Key, item.Value));
            }

            // 第三步：把拼接后的字符串再与安全校验码直接连接起来
            return string.Join("&", list) + args.Common.AppSecret;
        }

        /// <summary>
        /// Percent-encodes the string byte by byte over its encoded bytes, using UTF-8 when
        /// encoding is null. Safe ASCII bytes stay as they are, a space becomes +, and every other
        /// byte becomes % plus two uppercase hex digits. A three-byte UTF-8 character therefore
        /// expands to nine characters.
        /// </summary>
        public string ToUrlEncode(string str, Encoding encoding)
        {
            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }
            byte[] bytes = encoding.GetBytes(str);
            int num = 0;
            int num2 = 0;
            //判断是否需要编码
            for (int k = 0; k < bytes.Length; k++)
            {
                // Casting a byte to char puts bytes 0x80 and above outside the safe set, so every
                // byte of a multi-byte character is counted for escaping.
                char ch = (char)bytes[k];
                if (ch == ' ')
                {
                    num++;
                }
                else if (!IsUrlSafeChar(ch))
                {
                    num2++;
                }
            }
            //不需要编码
            if (num == 0 && num2 == 0)
            {
                return str;
            }
            //需要编码，但已知要传输的字节数，因为ansi字符会导致2字节
            byte[] buffer = new byte[bytes.Length + (num2 * 2)];
            // Write position in buffer. Safe bytes and spaces take one slot and other bytes take
            // three, which matches the length of bytes.Length + 2 * num2.
            int num4 = 0;
            //字符转十六进制
            for (int i = 0; i < bytes.Length; i++)
            {
                byte b = bytes[i];
                char ch2 = (char)b;
                if (IsUrlSafeChar(ch2))
                {
                    buffer[num4++] = b;
                }
                else if (ch2 == ' ')
                {
                    // 0x2b is ASCII '+', so "a b" becomes "a+b".
                    buffer[num4++] = 0x2b;
                }
                else
                {
                    // 0x25 is ASCII '%', followed by the high nibble and then the low nibble; ','
                    // (0x2C) becomes %2C.
                    buffer[num4++] = 0x25;
                    buffer[num4++] = (byte)IntToHex((b >> 4) & 15);
                    buffer[num4++] = (byte)IntToHex(b & 15);
                }
            }
            // At this point buffer holds only ASCII bytes, so decoding it returns the escaped
            // text.
            return encoding.GetString(buffer);
        }


        /// <summary>
        /// Letters, digits and ! ( ) * - . _ are safe; everything else must be escaped, including
        /// space, + and ,.
        /// </summary>
        private bool IsUrlSafeChar(char ch)
        {
            if ((((ch < 'a') || (ch > 'z')) && ((ch < 'A') || (ch > 'Z'))) && ((ch < '0') || (ch > '9')))
            {
                switch (ch)
                {
                    case '!':
                    case '(':
                    case ')':
                    case '*':
                    case '-':
                    case '.':
                    case '_':
                        return true;

                    case '+':
                    case ',':
                        return false;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps 0–9 to '0'–'9' and 10–15 to 'A'–'F'; for example, 12 gives 0x41 + 2 = 'C'. Callers
        /// pass only nibble values from 0 to 15.
        /// </summary>
        private char IntToHex(int n)
        {
            if (n <= 9)
            {
                return (char)(n + 0x30);
            }
            return (char)((n - 10) + 0x41);
        }


        /// <summary>
        /// The model is rebuilt from args.Data and given args.TS and the sign already computed into
        /// args.Sign. The whole model is serialized into the one postdata field.
        /// </summary>
        protected override Dictionary<string, string> BuilderBodyParam(Args args)
        {
            var common = GetCommonArgs(args.Common);

            #region 单个接口使用的参数
            DWWaybillNoRequest model = JsonConvert.DeserializeObject<DWWaybillNoRequest>(args.Data);
            model.timestamp = Convert.ToInt64(args.TS);
            model.sign = args.Sign;
            #endregion

            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("postdata", JsonConvert.SerializeObject(model));
            return dic;
        }

        /// <summary>
        /// JSON POST to the waybill path; for printing, PrepareOtherPrintInfo later overwrites
        /// args.HttpInfo.Url.
        /// </summary>
        protected override HttpBaseInfo SetHttpInfo()
        {
            return new HttpBaseInfo { Url = CarrierInterface.CARRIER_INTERFACE_URL + waybillNoMethod, Method = HttpMethod.Post, ContentType = "application/json;charset=utf-8" };
        }

        #region 打印
        /// <summary>
        /// Same body shape as the waybill call, built from DWPrintRequest with the print sign.
        /// </summary>
        protected override Dictionary<string, string> BuilderPrintBodyParam(Args args)
        {
            var common = GetCommonArgs(args.Common);

            #region 单个接口使用的参数
            DWPrintRequest model = JsonConvert.DeserializeObject<DWPrintRequest>(args.Data);
            model.timestamp = Convert.ToInt64(args.TS);
            model.sign = args.Sign;
            #endregion

            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("postdata", JsonConvert.SerializeObject(model));
            return dic;
        }

        /// <summary>
        /// Unlike the waybill sign, only timestamp, app_key, order_no, print_type and version are
        /// signed, so access_token is left out even when set. Insertion order does not matter
        /// because GetSign sorts the keys.
        /// </summary>
        protected override string GetOriginalPrintSignStr(Args args)
        {
            var common = GetCommonArgs(args.Common);

            #region 单个接口使用的参数
            DWPrintRequest model = JsonConvert.DeserializeObject<DWPrintRequest>(args.Data);
            model.timestamp = Convert.ToInt64(args.TS);

            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("timestamp", model.timestamp);
            dic.Add("app_key", model.app_key);
            dic.Add("order_no", model.order_no);
            dic.Add("print_type", model.print_type);
            dic.Add("version", model.version);
            #endregion
            return GetSign(dic);
        }

        protected override void PrepareOtherPrintInfo(Args args)
        {
            args.HttpInfo.Url = CarrierInterface.CARRIER_INTERFACE_URL + printMethod;
        }

        /// <summary>
        /// The result succeeds only with code 200, a data object and a non-empty logistics_no; for
        /// example, code 200 with an empty logistics_no gives flag false. In the failing cases data
        /// may be null, and msg passes on the carrier's message.
        /// </summary>
        protected override Result<string> ParseWebResponse(string response)
        {
            res = JsonEx.JsonConvert.DeserializeObject<DWWaybillNoResponse>(response);
            return new Result<string> { flag = (res.code == 200 && res.data != null && !string.IsNullOrEmpty(res.data.logistics_no)), data = res.data?.logistics_no, msg = res.msg };
           
        }


        /// <summary>
        /// Order matters: the raw text is checked before parsing, and the parsed object is
        /// validated before data is read. Only the data part is serialized into
        /// resResponse.PrintInfo and logged with the order's shipping id.
        /// </summary>
        protected override void ProcessPrintResponse(string printResponse)
        {
            CheckPrintResponseEmpty(printResponse);

            DWPrintReponse printResponseDto = JsonEx.JsonConvert.DeserializeObject<DWPrintReponse>(printResponse);
            CheckResponse(printResponseDto, printResponse);
            
            resResponse.PrintInfo = JsonEx.JsonConvert.JsonSerializer(printResponseDto.data, false);
            
            LogEx.LogInfo("订单[" + orderCache?.GetOrder()?.SHIPPING_ORDER_ID + "]打印返回信息：" + resResponse.PrintInfo);
        }

        /// <summary>
        /// Throws on the first failing check: an unparsed response, a code other than 200, or
        /// missing data. Each message includes the raw response.
        /// </summary>
        private void CheckResponse(DWPrintReponse printResponseDto, string printResponse)
        {
            if (printResponseDto == null)
            {
                throw new BusinessException("获取Print序列化失败,[" + printResponse + "],请检查！");
            }

            if (printResponseDto.code != 200)
            {
                throw new BusinessException("获取Print失败,[" + printResponse + "],请检查！");
            }

            if (printResponseDto.data == null)
            {
                throw new BusinessException("获取Print数据为空,[" + printResponse + "],请检查！");
            }
        }

        private void CheckPrintResponseEmpty(string printResponse)
        {
            if (string.IsNullOrEmpty(printResponse))
            {
                throw new BusinessException(C.R("获取打印Print结果为空,请检查!"));
            }
        }
        #endregion

        /// <summary>
        /// 将json中的value按key升序排序
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static SortedDictionary<string, object> KeySort(JObject obj)
        {
            // Rebuilds the JSON recursively: scalars are kept as JValue, objects become sorted
            // dictionaries, and arrays become arrays of sorted dictionaries. Tokens of any other
            // kind are skipped.
            SortedDictionary<string, object> result = new SortedDictionary<string, object>();

            foreach (KeyValuePair<string, JToken> keyValuePair in obj)
            {
                if (keyValuePair.Value is JValue)
                {
                    result.Add(keyValuePair.Key, keyValuePair.Value);
                }
                else if (keyValuePair.Value is JObject)
                {
                    result.Add(keyValuePair.Key, KeySort((JObject)keyValuePair.Value));
                }
                else if (keyValuePair.Value is JArray)
                {
                    SortedDictionary<string, object>[] subResult = new SortedDictionary<string, object>[keyValuePair.Value.Count<JToken>()];
                    for (int i = 0; i < keyValuePair.Value.Count<JToken>(); i++)
                    {
                        // Each element is cast to JObject, so only arrays of objects are accepted
                        // here.
                        subResult[i] = KeySort((JObject)keyValuePair.Value[i]);
                    }
                    result.Add(keyValuePair.Key, subResult);
                }
            }
            return result;
        }
    }
}

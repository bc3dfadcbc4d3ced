/*
 * Queries an SF route service for one waybill and returns its route steps as time and text pairs,
 * newest first. GetSfRoute builds a request object, serializes it to JSON and strips whitespace
 * outside string literals with JsonCompress. It then signs the compact text: the text, a seconds
 * timestamp and the check word are joined, percent-encoded with uppercase escapes by UrlEncode,
 * hashed with MD5 and Base64-encoded. CallSfExpressServiceByCSIM posts the partner id, a fresh
 * GUID request id, the service code, timestamp, digest and message as a UTF-8 form and returns the
 * raw response body. The same timestamp and msgData go into both the digest and the form, so the
 * digest must come from the exact compacted text that is sent.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class CarrierApi_SF
    {
        #region 顺丰路由Start

        /// <summary>
        /// Request body for the route query; GetSfRoute fills it with fixed codes and sends it as
        /// compact JSON.
        /// </summary>
        public class SfRouteRequest
        {
            /// <summary>
            /// 设置此次查询结果返回的语言类型：
            /// 0 zh-CN 中文简体
            /// 1 zh-TW 中文繁体
            /// 2 en 英文
            /// 注意：如果未对此字段赋值或赋值为非法值，则默认按中文简体处理。
            /// </summary>
            public string language { get; set; }
            /// <summary>
            /// 设置此次查询单号的类型：
            /// 1 顺丰运单号
            /// 2 客户订单号
            /// 3 收方的电话号码或寄方的电话号码，
            /// 如果trackingType设置为3，需在checkPhoneNo字段处至少填写4位查询关键字
            /// 注意：如果未对此字段赋值或赋值为非法值，则默认按顺丰运单号查询处理。
            /// </summary>
            public string trackingType { get; set; }
            /// <summary>
            /// 运单号
            /// </summary>
            public List<string> trackingNumber { get; set; }
            /// <summary>
            /// 设置查询筛选方式：
            /// 1 标准路由查询
            /// 2 定制路由查询
            /// 注意,非陆运产品（如：特惠、国际）无法进行定制路由查询。需要按标准路由查询处理，如此处设置为2则会返回以下错误码：A1004。另外，默认为查询最新路由
            /// </summary>
            public string methodType { get; set; }
            /// <summary>
            /// 收方或者寄方电话号码的后四位数，如果trackingType=3，则 该项必填
            /// </summary>
            public string checkPhoneNo { get; set; }
        }

        /// <summary>
        /// Inner result parsed from the apiResultData string of the outer reply; a non-empty
        /// errorMsg makes GetSfRoute throw.
        /// </summary>
        public class SfRouteResponse
        {
            /// <summary>
            /// 成功标识
            /// true 成功
            /// false 失败
            /// </summary>
            public string success { get; set; }
            /// <summary>
            /// 接口返回码
            /// </summary>
            public string errorCode { get; set; }
            /// <summary>
            /// 接口返回消息
            /// </summary>
            public string errorMsg { get; set; }
            /// <summary>
            /// 路由查询+订单搜索返回的结果对象
            /// </summary>
            public MsgDataObj msgData { get; set; }
        }

        public class MsgDataObj
        {
            /// <summary>
            /// One entry per queried waybill; GetSfRoute reads only the first.
            /// </summary>
            public List<routeResp> routeResps { get; set; }
        }

        public class routeResp
        {
            /// <summary>
            /// 运单号
            /// </summary>
            public string mailNo { get; set; }
            /// <summary>
            /// 路由节点明细集合，可能有多个。
            /// 如果该运单的路由查询结果为空，就不返回该节点，不返回空值或null
            /// </summary>
            public List<Route> routes { get; set; }
        }

        /// <summary>
        /// One route step; GetSfRoute keeps only acceptTime and remark.
        /// </summary>
        public class Route
        {
            /// <summary>
            /// 路由操作区域
            /// </summary>
            public string acceptAddress { get; set; }
            /// <summary>
            /// 路由操作时间，时间格式YYYY-MM-DD HH24:MI:SS
            /// 示例：2016-09-20 17:38:24
            /// </summary>
            public string acceptTime { get; set; }
            /// <summary>
            /// 路由操作描述
            /// </summary>
            public string remark { get; set; }
            /// <summary>
            /// 操作码
            /// </summary>
            public string opCode { get; set; }
        }


        /// <summary>
        /// 执行路由请求询服务
        /// </summary>
        /// <returns></returns>
        public List<RouteItem> GetSfRoute(string trackingNumber, string partnerID, string checkword, string reqURL, string serviceCode, string phone)
        {
            // The list stays empty when the service call returns null, and is otherwise filled
            // from the first waybill's routes.
            List<RouteItem> routeList = new List<RouteItem>();
            var trackingNumberList = new List<string>();
            trackingNumberList.Add(trackingNumber);
            // The fixed codes ask for simplified Chinese, lookup by SF waybill number and standard
            // routes, per the field docs above. checkPhoneNo takes the last four characters of
            // phone, so phone must hold at least four characters or Substring throws; for
            // "5551234" it is "1234".
            var routeSearchRequestObj = new SfRouteRequest()
            {
                language = "0",
                trackingType = "1",
                trackingNumber = trackingNumberList,
                methodType = "1",
                checkPhoneNo = phone.Substring(phone.Length - 4, 4)
            };

            //请求报文内容
            string msgData = JsonConvert.SerializeObject(routeSearchRequestObj);
            // Compaction happens before signing so that the digest matches the exact msgData
            // posted.
            msgData = JsonCompress(msgData);

            // One timestamp value feeds both the digest and the form field; a second reading could
            // let them differ.
            var timestamp = GetTimeStamp();

            var requestID = Guid.NewGuid().ToString();

            // The digest input is msgData, timestamp and checkword joined in that order with no
            // separator; after uppercase-escape encoding and MD5, the Base64 result is always 24
            // characters for the 16-byte hash.
            var tempMsgDigest = MD5ToBase64String(UrlEncode(msgData + timestamp + checkword));
            var msgDigest = tempMsgDigest;

            //调用服务
            var ret = CallSfExpressServiceByCSIM(reqURL, partnerID, requestID, serviceCode, timestamp, msgDigest, msgData);

            if (ret != null)
            {
                // The reply is parsed twice: first as a loose object to pull the apiResultData
                // field, whose value is itself JSON text, then that text as SfRouteResponse.
                dynamic routeSearchResponseObj = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<object>(ret);
                string apiResultData = routeSearchResponseObj["apiResultData"].ToString();
                var resultData = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<SfRouteResponse>(apiResultData);

                if (!string.IsNullOrEmpty(resultData.errorMsg))
                {
                    throw new BusinessException(resultData.errorMsg ?? "");
                }

                // Only the first routeResp is read, which matches the single tracking number sent.
                // If routes is absent for that waybill, an empty list is used instead.
                foreach (var route in resultData.msgData.routeResps.FirstOrDefault()?.routes ?? new List<Route>())
                {
                    var routeItem = new RouteItem { Time = route.acceptTime, Content = route.remark };
                    routeList.Add(routeItem);
                }
            }
            // Times use the YYYY-MM-DD HH24:MI:SS layout, so sorting the strings in descending
            // order is also newest first: "2016-09-20 17:38:24" comes before "2016-09-20
            // 09:05:00".
            return routeList.OrderByDescending(a => a.Time).ToList();
        }

        #endregion

        #region 顺丰方法

        /// <summary>
        /// Removes whitespace that lies outside JSON string literals and keeps spaces inside them,
        /// so {"a": "b c"} becomes {"a":"b c"}. A double quote toggles the in-string flag unless
        /// the previous character was a backslash, which keeps an escaped quote from ending the
        /// string.
        /// </summary>
        private static string JsonCompress(string msgData)
        {

            var stringBuilder = new StringBuilder();
            using (var stringReader = new System.IO.StringReader(msgData))
            {
                int current = -1;
                int previous = -1;
                bool bStringBlock = false;
                while ((current = stringReader.Read()) > -1)
                {
                    if ('\\' != previous && '"' == current)
                    {
                        if (false == bStringBlock)
                            bStringBlock = true;
                        else
                            bStringBlock = false;
                    }
                    // The flag is updated before this test, so a quote just read has already
                    // switched the mode for the characters after it.
                    if (false == Char.IsWhiteSpace((char)current) || bStringBlock)
                        stringBuilder.Append((char)current);
                    previous = current;
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// 调用顺丰物流服务
        /// </summary>
        /// <param name="reqURL">请求地址</param>
        /// <param name="partnerID">顾客代码</param>
        /// <param name="requestID">uuid</param>
        /// <param name="serviceCode">接口服务代码</param>
        /// <param name="timestamp">10位时间戳</param>
        /// <param name="msgDigest">消息数字签名</param>
        /// <param name="msgData">接口报文</param>
        /// <returns></returns>
        private static string CallSfExpressServiceByCSIM(string reqURL, string partnerID, string requestID, string serviceCode, string timestamp, string msgDigest, string msgData)
        {
            string result = "";
            // Sends one POST with a UTF-8 form body and returns the whole response body decoded as
            // UTF-8. A non-success HTTP status surfaces as a WebException from GetResponse rather
            // than as a returned string.
            HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(reqURL);
            myRequest.Method = "POST";
            myRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
            Dictionary<string, string> TempParames = new Dictionary<string, string>();
            TempParames["partnerID"] = partnerID;
            TempParames["requestID"] = requestID;
            TempParames["serviceCode"] = serviceCode;
            TempParames["timestamp"] = timestamp;
            TempParames["msgDigest"] = msgDigest;
            TempParames["msgData"] = msgData;
            if (TempParames != null && TempParames.Count > 0)
            {
                StringBuilder buffer = new StringBuilder();
                int i = 0;
                // Pairs are joined with & in the dictionary's enumeration order; only the first
                // pair has no leading &.
                foreach (string key in TempParames.Keys)
                {
                    if (i > 0)
                    {
                        // Values are form-encoded, so any '&', '=' or '+' in msgData or
                        // msgDigest reaches the server escaped.
                        buffer.AppendFormat("&{0}={1}", key, System.Web.HttpUtility.UrlEncode(TempParames[key], Encoding.UTF8));
                    }
                    else
                    {
                        buffer.AppendFormat("{0}={1}", key, System.Web.HttpUtility.UrlEncode(TempParames[key], Encoding.UTF8));
                    }
                    i++;
                }
                byte[] postData = System.Text.Encoding.UTF8.GetBytes(buffer.ToString());
                // ContentLength is set before the request stream is opened, as HttpWebRequest
                // requires.
                myRequest.ContentLength = postData.Length;
                using (System.IO.Stream requestStream = myRequest.GetRequestStream())
                {
                    requestStream.Write(postData, 0, postData.Length);
                    requestStream.Close();
                }
            }
            using (System.IO.StreamReader reader = new System.IO.StreamReader(((HttpWebResponse)myRequest.GetResponse()).GetResponseStream(), Encoding.UTF8))
            {
                result = reader.ReadToEnd();
            }
            return result;
        }


        /// <summary>
        /// 转换UTF8 大写
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private static string UrlEncode(string str)
        {
            // Encodes each character separately with HttpUtility.UrlEncode and uppercases any
            // result longer than one character, so ':' becomes %3A rather than %3a, while letters
            // and digits pass unchanged. A space encodes to '+', which is one character and so
            // stays as it is. The output feeds only the digest; the posted form uses the standard
            // encoder instead.
            StringBuilder builder = new StringBuilder();
            foreach (char c in str)
            {
                if (System.Web.HttpUtility.UrlEncode(c.ToString()).Length > 1)
                {
                    builder.Append(System.Web.HttpUtility.UrlEncode(c.ToString()).ToUpper());
                }
                else
                {
                    builder.Append(System.Web.HttpUtility.UrlEncode(c.ToString()));
                }
            }
            return builder.ToString();
        }


        /// <summary>
        /// MD5加密,字符串经过 MD5加密后再经过BASE64转码
        /// </summary>
        private static string MD5ToBase64String(string str)
        {
            // Hashes the UTF-8 bytes of the input and Base64-encodes the 16-byte result.
            MD5 md5 = new MD5CryptoServiceProvider();
            return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(str)));
        }

        /// <summary>
        /// 读取文本文件
        /// </summary>
        private static string Read(string path)
        {
            using (System.IO.StreamReader reader = new System.IO.StreamReader(path, Encoding.UTF8))
            {
                StringBuilder str = new StringBuilder();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    str.Append(line);
                }
                return str.ToString();
            }
        }

        /// <summary>
        /// 获取10位时间戳
        /// </summary>
        /// <returns></returns>
        private static string GetTimeStamp()
        {
            // Whole seconds since 1970-01-01, taken from DateTime.Now. Convert.ToInt64 rounds the
            // fractional seconds to the nearest whole number, which gives a 10-digit value for
            // current clocks.
            return Convert.ToInt64((DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString(); 
        }
        #endregion
    }
}

/*
 * Static helpers that send HTTP requests with HttpWebRequest or WebClient and return the response
 * body as a string. The dictionary overload of GetWebResponse flattens its parameters through
 * PostDataToString and delegates to the string overload, while the other helpers each build their
 * own request. Body format, encoding and timeout differ by method: 20 seconds for SOAP posts, 5
 * minutes for Post and 10 minutes for GetWebResponse. None of them catches exceptions, so network
 * errors and non-success statuses raised by GetResponse reach the caller. AppendUrlOptions adds
 * the current request's whgid to a URL.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class HttpRequestHelper
    {
        public static string GetWebResponse(string url, Dictionary<string, string> dicParam, bool isPost,
            bool needEncodeURI = true,
            string contentType = "application/x-www-form-urlencoded;charset=utf-8",
            Dictionary<string, object> headerDic = null)
        {
            // With the JSON content type the dictionary collapses to its first value; otherwise it
            // becomes a form string.
            var strData = PostDataToString(dicParam, needEncodeURI, contentType);
            return GetWebResponse(url, strData, isPost, contentType, headerDic);
        }

        /// <summary>
        /// For GET the data is appended after "?", even when it is empty, giving "url?".
        /// </summary>
        public static string GetWebResponse(string url, string strData, bool isPost = false,
            string contentType = "application/x-www-form-urlencoded;charset=utf-8",
            Dictionary<string, object> headerDic = null)
        {
            // This static setting applies to the whole process, so every later request in it is
            // limited to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (!isPost)
            {
                url += "?" + strData;
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = isPost ? "POST" : "GET";
            request.KeepAlive = true;
            request.ContentType = contentType;
            // 600000 ms is a 10-minute timeout.
            request.Timeout = 600000;
            //添加header
            if (headerDic != null && headerDic.Any())
            {
                foreach (var item in headerDic)
                {
                    // Header values are written through ToString, so a null value throws.
                    request.Headers.Add(item.Key, item.Value.ToString());
                }
            }

            if (isPost)
            {
                // The body is always UTF-8, whatever charset the contentType names.
                byte[] b = System.Text.Encoding.UTF8.GetBytes(strData);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(b, 0, b.Length);
                    stream.Close();
                }
            }

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            string text = string.Empty;
            // The reply is decoded with the charset the server declares, or UTF-8 when it declares
            // none.
            using (StreamReader sr = new StreamReader(response.GetResponseStream(),
                string.IsNullOrEmpty(response.CharacterSet) ? System.Text.Encoding.UTF8 : System.Text.Encoding.GetEncoding(response.CharacterSet)))
            {
                text = sr.ReadToEnd();
                sr.Close();
            }

            return text;
        }

        /// <summary>
        /// Posts the given XML as text/xml with a 20-second timeout and no SOAPAction header.
        /// </summary>
        public static string PostWebServiceResponse(string url, string xml, bool isPost = false)
        {
            string soapStr = xml;

            if (string.IsNullOrEmpty(url))
            {
                // An empty URL is rejected before any request object is created.
                throw new ArgumentNullException("url");
            }
            HttpWebRequest httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
            // Disabling Expect100Continue sends the body at once instead of waiting for a 100
            // Continue reply; Nagle is turned off so small writes are not delayed.
            httpWebRequest.ServicePoint.Expect100Continue = false;
            httpWebRequest.ServicePoint.UseNagleAlgorithm = false;
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "text/xml";
            httpWebRequest.Timeout = 20000;
            Byte[] bytes = Encoding.GetEncoding("UTF-8").GetBytes(soapStr.ToString());
            using (Stream stream = httpWebRequest.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            // The reader's encoding name is taken from ContentEncoding and defaults to UTF-8 when
            // that header is empty.
            string text = httpWebResponse.ContentEncoding;
            if (text == null || text.Length < 1)
            {
                text = "UTF-8";
            }
            StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.GetEncoding(text));
            string text2 = streamReader.ReadToEnd();
            streamReader.Dispose();
            httpWebResponse.Close();
            return text2;
        }

        /// <summary>
        /// Matching is a case-insensitive substring test on "application/json;charset=utf-8", so a
        /// bare "application/json" falls through to form encoding. JSON mode returns the first
        /// entry verbatim, or an empty string when there are none. Form mode drops blank keys and
        /// values, so {a:"1 2", b:""} gives "a=1+2". dicParam must not be null.
        /// </summary>
        private static string PostDataToString(Dictionary<string, string> dicParam, bool needEncodeURI, string contentType, params string[] excludeParams)
        {
            List<string> paramList = new List<string>();
            List<string> excludeParamList = new List<string>();
            if (!string.IsNullOrEmpty(contentType) && contentType.ToLower().Contains("application/json;charset=utf-8"))
            {
                if (dicParam.Count > 0)
                {
                    return dicParam.First().Value;
                }
                return string.Empty;
            }
            foreach (var item in dicParam)
            {
                var key = item.Key;
                var value = Convert.ToString(item.Value);
                if (!string.IsNullOrWhiteSpace(key) &&
                    !string.IsNullOrWhiteSpace(value) &&
                    !excludeParamList.Contains(key))
                {
                    if (needEncodeURI)
                    {
                        paramList.Add(key + "=" + HttpUtility.UrlEncode(value, Encoding.UTF8));
                    }
                    else
                    {
                        paramList.Add(key + "=" + value);
                    }
                }
            }
            return string.Join("&", paramList.ToArray());
        }

        /// <summary>
        /// Uses UTF-8 for both directions; GET appends the data after "?" and POST uploads it as
        /// the body.
        /// </summary>
        public static string RequestByWebClient(string url, string strData, string contentType = "application/x-www-form-urlencoded;charset=utf-8", bool isPost = false)
        {
            using (var webClient = new WebClient())
            {
                webClient.Encoding = Encoding.UTF8;
                webClient.Headers.Add("Content-Type", contentType);
                return isPost ? webClient.UploadString(url, "POST", strData) : webClient.DownloadString(url + "?" + strData);
            }
        }

        public static string AppendUrlOptions(string url)
        {
            // Without a current HTTP context the lookup yields null and the URL is returned
            // unchanged.
            var gid = Quantum.FrameWorkCore.BaseClass.ServiceLocator.HttpContext?.Request?.Item("whgid");
            var whgid = gid;
            // Any URL that already contains "whgid" anywhere is left alone.
            if (!string.IsNullOrEmpty(whgid) &&
                url.IndexOf("whgid") == -1)
            {
                string temp = null;
                // For example "api/list" with gid 5 gives "api/list?whgid=5", while "SaveImport"
                // always uses "&" and gives "SaveImport&whgid=5".
                if (url.IndexOf("?") == -1 && url != "SaveImport")
                {
                    temp = "?";
                }
                else
                {
                    temp = "&";
                }

                temp = temp + "whgid=" + whgid;

                url += temp;
            }
            return url;
        }

        /// <summary>
        /// Post方式发送请求，并附加自定义Header
        /// </summary>
        /// <param name="url">请求的URI</param>
        /// <param name="Hederparameters">要附加的Header</param>
        /// <param name="parameters">要发送的参数</param>
        /// <param name="timeout">请求的超时时间</param>
        /// <param name="requestEncoding">请求字符串的编码</param>
        /// <param name="cookies">要通过Post方式提交的Cookie</param>
        /// <returns>响应字符串</returns>
        public static string CreatePostSysHttpResponse(string url, NameValueCollection Hederparameters, NameValueCollection parameters, int? timeout, System.Text.Encoding requestEncoding, CookieCollection cookies, string contentType = "application/json;charset=utf-8", string method = "POST")
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }
            if (requestEncoding == null)
            {
                throw new ArgumentNullException("requestEncoding");
            }
            HttpWebRequest httpWebRequest = null;
            // For https the certificate callback is set on the static ServicePointManager, so it
            // affects every later TLS request in the process; the request also uses HTTP/1.0.
            if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                httpWebRequest.ProtocolVersion = HttpVersion.Version10;
            }
            else
            {
                httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
            }
            httpWebRequest.Method = method;
            httpWebRequest.ContentType = contentType;

            if (Hederparameters != null)
            {
                // Adds every name/value pair in the collection as a header.
                httpWebRequest.Headers.Add(Hederparameters);
            }

            if (timeout.HasValue)
            {

                httpWebRequest.Timeout = timeout.Value;
            }

            if (cookies != null)
            {

                httpWebRequest.CookieContainer = new CookieContainer();
                httpWebRequest.CookieContainer.Add(cookies);
            }
            //必须结束的前面设置属性

            if (parameters != null && parameters.Count != 0)
            {
                // The first parameter is written as its raw value with no key or encoding; later
                // ones become &key=value with the value URL-encoded. For example {data:"{}", x:"a
                // b"} gives "{}&x=a+b".
                StringBuilder buffer = new StringBuilder();
                int i = 0;
                foreach (string key in parameters.Keys)
                {
                    if (i > 0)
                    {
                        buffer.AppendFormat("&{0}={1}", key, HttpUtility.UrlEncode(parameters[key],System.Text.Encoding.UTF8));
                    }
                    else
                    {
                        buffer.Append(parameters[key]);
                    }
                    i++;
                }
                // The body is encoded with requestEncoding, while later parameters were
                // URL-encoded as UTF-8.
                byte[] data = requestEncoding.GetBytes(buffer.ToString());
                using (Stream stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }

            Stream responseStream = (httpWebRequest.GetResponse() as HttpWebResponse).GetResponseStream();



            // The response is decoded with requestEncoding as well, not with any charset the
            // server declares.
            StreamReader myStreamReader = new StreamReader(responseStream, requestEncoding);

            string retString = myStreamReader.ReadToEnd();
            myStreamReader.Close();
            responseStream.Close();



            return retString;
        }
        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Accepts a certificate only when the chain and name checks report no policy errors.
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Posts countData unchanged with a form content type and a 5-minute timeout. The body is
        /// decoded using the server's charset, or UTF-8, and control characters other than tab,
        /// line feed and carriage return are stripped before returning.
        /// </summary>
        public static string Post(string url, string countData)
        {
            string result = string.Empty;


            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.KeepAlive = true;
            request.Timeout = 300000;
            request.ContentType = "application/x-www-form-urlencoded;charset=utf-8";


            byte[] b = System.Text.Encoding.UTF8.GetBytes(countData);
            Stream reqstream = request.GetRequestStream();
            reqstream.Write(b, 0, b.Length);
            reqstream.Close();



            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Encoding code = string.IsNullOrEmpty(response.CharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(response.CharacterSet);

            Stream receiveStream = null;
            StreamReader readStream = null;
            receiveStream = response.GetResponseStream();
            readStream = new StreamReader(receiveStream, code);
            result = readStream.ReadToEnd();

            if (readStream != null)
            {
                readStream.Close();
            }
            if (receiveStream != null)
            {
                receiveStream.Close();
            }
            if (response != null)
            {
                response.Close();
            }


            //校验结果处理
            return Regex.Replace(result, @"[\x00-\x08\x0b-\x0c\x0e-\x1f]", "");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace SCM.WMS7.DTO.Api
{
    /// <summary>Calls of the CaiNiao (Taobao open platform style) API.</summary>
    public static class CaiNiaoUtil
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Form POST of <paramref name="method"/> to <paramref name="url"/>: the system parameters (method,
        /// app_key, session, timestamp, v 2.0, sign_method md5, format json) and <paramref name="textParams"/>,
        /// signed with MD5 (upper-case hex) over secret + every name and value sorted by name + secret.
        /// Returns the response body.
        /// </summary>
        public static string Post(string url, string appKey, string sessionKey, string method, string appSecret, IDictionary<string, string> textParams)
        {
            var parameters = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["method"] = method,
                ["app_key"] = appKey,
                ["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["v"] = "2.0",
                ["sign_method"] = "md5",
                ["format"] = "json"
            };
            if (!string.IsNullOrEmpty(sessionKey))
            {
                parameters["session"] = sessionKey;
            }
            foreach (var p in textParams ?? new Dictionary<string, string>())
            {
                if (!string.IsNullOrEmpty(p.Key) && p.Value != null)
                {
                    parameters[p.Key] = p.Value;
                }
            }
            var toSign = new StringBuilder(appSecret);
            foreach (var p in parameters.Where(p => !string.IsNullOrEmpty(p.Value)))
            {
                toSign.Append(p.Key).Append(p.Value);
            }
            toSign.Append(appSecret);
            using (var md5 = MD5.Create())
            {
                parameters["sign"] = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(toSign.ToString())).Select(b => b.ToString("X2")));
            }
            using (var content = new FormUrlEncodedContent(parameters))
            {
                var response = client.PostAsync(url, content).GetAwaiter().GetResult();
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
    }
}

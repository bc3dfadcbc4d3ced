/*
 * Queries a parcel-tracking service for the route of one tracking number and returns the steps as
 * RouteItem objects, newest first. GetKD100Route builds a QueryTrackParam and signs it with an
 * uppercase MD5 of the param JSON plus key and customer. It then hands a QueryTrackReq to query,
 * which flattens the request into form fields through ObjectToMap and posts them with doPostForm.
 * The reply is parsed into Kd100RouteResponse, and any message other than "ok" becomes a
 * BusinessException. The nested classes are the request, reply and configuration shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class CarrierApi_KD100
    {
        /// <summary>
        /// The signature must cover exactly the JSON text sent as the param field. Both come from
        /// QueryTrackParam.ToString, so changing its serializer settings changes the request and
        /// the signature together. A null reply from query yields an empty list.
        /// </summary>
        public List<RouteItem> GetKD100Route(string trackingNumber, string key, string customer, string secret,
            string userid, string url, string company)
        {
            var routeItems = new List<RouteItem>();
            // resultv2 is fixed to "4". The other members stay null, and NullValueHandling.Ignore
            // drops them from the JSON.
            var paramObj = new QueryTrackParam()
            {
                com = company,
                num = trackingNumber,
                resultv2 = "4"
            };
            var resp = this.query(new QueryTrackReq
            {
                customer = customer,
                url = url,
                sign = this.GetMD5(paramObj.ToString() + key + customer),
                param = paramObj

            });

            if (resp != null)
            {
                var response = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<Kd100RouteResponse>(resp);
                // Anything but the exact text "ok" is a failure. A null message throws with an
                // empty message text.
                if (response.message != "ok")
                {
                    throw new BusinessException(response.message ?? "");
                }

                // Each step copies its time, context and area fields, and the reply-level ischeck
                // is repeated on every item.
                foreach (var item in response.data)
                {
                    var routeItem = new RouteItem
                    {
                        Time = item.time,
                        Content = item.context,
                        AreaCode = item.areaCode,
                        AreaName = item.areaName,
                        IsCheck = response.ischeck
                    };
                    routeItems.Add(routeItem);
                }
            }

            // The sort compares the Time strings, so newest-first order holds only while all times
            // share one fixed-width format. For example, "10:05" sorts ahead of "09:59", but
            // "9:59" would sort ahead of "10:05".
            return routeItems.OrderByDescending(a => a.Time).ToList();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and renders them as uppercase hex with BitConverter's dashes
        /// removed, giving 32 characters. For example, bytes 0A-FF become "0AFF".
        /// </summary>
        public string GetMD5(string data)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(data)))
                    .Replace("-", "");
            }
        }

        /// <summary>
        /// Reply shape; GetKD100Route reads only message, ischeck and data.
        /// </summary>
        public class Kd100RouteResponse
        {
            public string message { get; set; }

            public string nu { get; set; }
            public string ischeck { get; set; }
            public string condition { get; set; }

            public string com { get; set; }

            public string status { get; set; }

            public string state { get; set; }
            public List<DataItem> data { get; set; }
        }

        public class DataItem
        {
            public string time { get; set; }
            public string ftime { get; set; }
            public string context { get; set; }
            public string status { get; set; }
            public string statusCode { get; set; }
            public string areaCode { get; set; }
            public string areaName { get; set; }
            public string areaCenter { get; set; }
            public string location { get; set; }
            public string areaPinYin { get; set; }
        }

        public class KuaiDi100Config
        {
            public string key { get; set; }
            public string customer { get; set; }
            public string secret { get; set; }
            public string siid { get; set; }
            public string userid { get; set; }
            public string tid { get; set; }
            public string partnerId { get; set; }
            public string partnerKey { get; set; }
        }

        /// <summary>
        /// Every non-null property becomes a form field through ObjectToMap. As a result, url is
        /// posted as a field as well as used as the target address, and param is sent as its JSON
        /// text.
        /// </summary>
        public class QueryTrackReq
        {
            public string customer { get; set; }
            public string url { get; set; }
            public string sign { get; set; }
            public QueryTrackParam param { get; set; }
        }

        public class SubscribeParam
        {
            public string company { get; set; }
            public string number { get; set; }
            public string from { get; set; }
            public string to { get; set; }
            public string key { get; set; }
            public SubscribeParameters parameters { get; set; }

            public override string ToString()
            {
                return JsonConvert.SerializeObject(this, Formatting.Indented,
                    new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore});
            }
        }

        public class SubscribeParameters
        {
            public string callbackurl { get; set; }
            public string salt { get; set; }
            public string resultv2 { get; set; }
            public string autoCom { get; set; }
            public string interCom { get; set; }
            public string departureCountry { get; set; }
            public string departureCom { get; set; }
            public string destinationCountry { get; set; }
            public string destinationCom { get; set; }
            public string phone { get; set; }

            public override string ToString()
            {
                return JsonConvert.SerializeObject(this, Formatting.Indented,
                    new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore});
            }
        }

        public class QueryTrackParam
        {
            public string com { get; set; }
            public string num { get; set; }
            public string phone { get; set; }
            public string from { get; set; }
            public string to { get; set; }
            public string resultv2 { get; set; }
            public string show { get; set; }
            public string order { get; set; }

            /// <summary>
            /// The indented JSON, with nulls dropped, is both the text that is signed and the
            /// posted param value.
            /// </summary>
            public override string ToString()
            {
                return JsonConvert.SerializeObject(this, Formatting.Indented,
                    new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore});
            }
        }

        /// <summary>
        /// Returns null only when ObjectToMap returns null. Otherwise it returns the raw body or
        /// the exception text from doPostForm.
        /// </summary>
        public string query(QueryTrackReq query)
        {
            var paramsMap = ObjectToMap(query);
            if (paramsMap == null)
            {
                return null;
            }

            return doPostForm(query.url, paramsMap);
        }

        /// <summary>
        /// Reads each public instance property that has a public getter, skips null values and
        /// stores the rest through ToString. The getter is invoked twice for each property that is
        /// kept.
        /// </summary>
        public Dictionary<string, string> ObjectToMap(object obj)
        {
            var maps = new Dictionary<string, string>();
            var type = obj.GetType();
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var getMethod = property.GetGetMethod();
                if (getMethod != null && getMethod.IsPublic && getMethod.Invoke(obj, new Object[] { }) != null)
                {
                    maps.Add(property.Name, getMethod.Invoke(obj, new Object[] { }).ToString());
                }
            }

            return maps;
        }

        /// <summary>
        /// Posts the fields as form-urlencoded content and blocks on .Result for both the send and
        /// the body read. The field names and the body are written to the console. Any exception is
        /// caught, and its ToString text is returned in place of the body.
        /// </summary>
        public string doPostForm(String url, Dictionary<string, string> param)
        {
            try
            {
                // A new HttpClient is created and disposed on each call.
                using (var client = new HttpClient())
                using (var content = new FormUrlEncodedContent(param))
                {
                    Console.WriteLine(JsonConvert.SerializeObject(param.Keys));
                    var response = client.PostAsync(url, content);
                    var result = response.Result.Content.ReadAsStringAsync().Result;
                    Console.WriteLine(result);
                    return result;
                }
            }
            catch (Exception e)
            {
                return e.ToString();
            }
        }
    }
}

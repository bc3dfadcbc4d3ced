/*
 * Calls a remote invoice service and a plug-in service over HTTP. TorbezaClient wraps each invoice
 * request in an Args envelope tagged From = "WMS" and sends it through TorbezaPost, which builds a
 * fresh HttpClient per call, sends the body as JSON, reads the reply as text and deserializes it
 * with Newtonsoft.Json into the caller's result type. GetCompanys and GetCompanyInfo then check
 * the result code and unwrap datas, while SubmitFpInfo and CancelFpInfo return the result as
 * received. WSClient forwards search and update calls to ApiClient.Post and unpacks paged results,
 * writing the page info back into the caller's search parameters.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Public.Customs;
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Linq;
using SCM.WMS7.Proxy.ApiClientEx;

namespace SCM.WMS7.Proxy.CustomsDeclaration
{
    /// <summary>
    /// Holds only the base address of the invoice service; every request method uses omsFpUrl as
    /// the target, whatever url argument it receives.
    /// </summary>
    public class TorbezaClient
    {
        private static readonly TorbezaClient instance = null;
        //发票
        private string omsFpUrl;

        private TorbezaClient(string omsUrl)
        {
            this.omsFpUrl = omsUrl;
        }
        /// <summary>
        /// Each call returns a new TorbezaClient; nothing is cached or shared between calls, so
        /// separate instances can target different addresses.
        /// </summary>
        public static TorbezaClient GetInstance(string omsUrl)
        {
            return new TorbezaClient(omsUrl);
        }

        #region TorbezaPost
        /// <summary>
        /// TorbezaPost
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="R"></typeparam>
        /// <param name="apiUri"></param>
        /// <param name="strApiName"></param>
        /// <param name="dataPost"></param>
        /// <param name="method"></param>
        /// <param name="timeoutMinutes"></param>
        /// <returns></returns>
        public static T TorbezaPost<T, R>(string apiUri, string strApiName, R dataPost, MethodType method = MethodType.Post, int timeoutMinutes = 10) where T : class
        {
            // An empty or null base address returns null (the default of a class T) without
            // sending anything; SubmitFpInfo and CancelFpInfo pass that null on, while GetCompanys
            // and GetCompanyInfo hit a NullReferenceException when they read code, which their
            // catch blocks log and rethrow.
            if (string.IsNullOrEmpty(apiUri)) return default(T);

            // Ensures exactly one separator: base "svc" with name "api/Invoice/GetInvoice" gives
            // "svc/api/Invoice/GetInvoice"; a base that already ends in '/' is left as it is.
            if (!apiUri.EndsWith("/"))
                apiUri += "/";

            var url = apiUri + strApiName;

            // Runs outside the try block, so errors here reach the caller unwrapped; the Uri
            // constructor used inside requires an absolute address, so a relative base fails at
            // this point.
            var client = CreateHttpClient(url, timeoutMinutes);

            HttpResponseMessage response = null;

            Stopwatch timer = Stopwatch.StartNew();
            try
            {
                // The callback ignores its argument and reads the captured response variable; this
                // works because the same local is passed by ref and assigned inside
                // ExecuteRequestInternal before the callback runs. The HTTP status is never
                // checked, so an error reply's body is deserialized like any other: a body that is
                // not JSON makes DeserializeObject throw, and a JSON null yields null.
                var result = JsonConvert.DeserializeObject<T>(ExecuteRequestInternal(client, url, dataPost, method,
                       ref response, new Func<HttpResponseMessage, Task<string>>((res) => { return response.Content.ReadAsStringAsync(); })));
                return result;
            }
            catch (Exception ex)
            {
                // Callers receive a plain Exception carrying only the original message, with no
                // inner exception attached; failures from the blocking .Result waits arrive
                // wrapped in AggregateException, so only that wrapper's message survives.
                throw new Exception(ex.Message);
            }
            finally
            {
                timer.Stop();
            }
        }
        #endregion

        #region PushPost相关

        /**
         * 不借助任何配置文件，可直接在请求的类中实例化实现WebApi访问
         */

        /// <summary>
        /// 创建Client
        /// </summary>
        /// <param name="apiUrl"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private static HttpClient CreateHttpClient(string apiUrl, int timeoutMinutes = 10)
        {
            // Cannot trigger from TorbezaPost, which has already returned null for an empty
            // address; the trailing '/' added below makes the full request URL act as the base
            // address.
            if (string.IsNullOrEmpty(apiUrl)) throw new BusinessException("传入apiUrl为空");

            if (!apiUrl.EndsWith("/"))
                apiUrl += "/";

            // Timeout is timeoutMinutes whole minutes, so the default of 10 gives 10 minutes;
            // HttpClient rejects a zero or negative timeout, so the value must be positive. The
            // Accept header asks for JSON replies.
            var client = new HttpClient
            {
                Timeout = new TimeSpan(TimeSpan.TicksPerMinute * timeoutMinutes),
                BaseAddress = new Uri(apiUrl),
                DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
            };

            // Forwards the current web request's user agent and the caller's address mapped to
            // IPv4 as custom headers; outside a request context both headers are still sent, with
            // empty values.
            client.DefaultRequestHeaders.Add("UserAgent", Quantum.FrameWorkCore.BaseClass.ServiceLocator.HttpContext?.Request?.GetUserAgent()?.ToString() ?? string.Empty);
            client.DefaultRequestHeaders.Add("UserAddr", Quantum.FrameWorkCore.BaseClass.ServiceLocator.HttpContext?.Connection?.RemoteIpAddress?.MapToIPv4().ToString() ?? string.Empty);

            return client;
        }


        /// <summary>
        /// 调用Api方法
        /// </summary>
        /// <typeparam name="T">泛型参数</typeparam>
        /// <param name="client">Http客户端</param>
        /// <param name="url">请求路径</param>
        /// <param name="postData">post数据</param>
        /// <param name="method">Http方法</param>
        /// <param name="response">响应信息</param>
        /// <param name="responseCallback">响应回调函数</param>
        /// <returns></returns>
        private static string ExecuteRequestInternal<T>(HttpClient client, string url,
            T postData, MethodType method, ref HttpResponseMessage response, Func<HttpResponseMessage, Task<string>> responseCallback = null)
        {
            // The client is disposed once the response has arrived but before the callback reads
            // the body; the default send calls buffer the whole body before completing, so it can
            // still be read after disposal.
            using (client)
            {
                // Each branch blocks on .Result. Get and Delete ignore postData, while Post and
                // Put serialize it as JSON through System.Net.Http.Json; a method value outside
                // these four cases leaves response null.
                switch (method)
                {
                    case MethodType.Get:
                        response = client.GetAsync(url).Result;
                        break;
                    case MethodType.Post:
                        response = client.PostAsJsonAsync<T>(url, postData).Result;
                        break;
                    case MethodType.Delete:
                        response = client.DeleteAsync(url).Result;
                        break;
                    case MethodType.Put:
                        response = client.PutAsJsonAsync<T>(url, postData).Result;
                        break;
                }
            }

            // The body is obtained only through the callback; with the default null callback this
            // line throws, so every caller must supply one.
            return responseCallback.Invoke(response).Result;
        }

        #endregion


        /// <summary>
        /// 提交发票
        /// </summary>
        /// <param name="whid"></param>
        /// <param name="url"></param>
        /// <param name="postData"></param>
        public TorbezaResult<String> SubmitFpInfo(string url, InvoiceArgs postData, string whgid)
        {
            // The url argument travels inside the envelope as Url and does not choose the target;
            // the request always goes to omsFpUrl plus the fixed route, with whgid carried as Ctx.
            return TorbezaPost<TorbezaResult<String>, Args<InvoiceArgs>>(omsFpUrl, "api/Invoice/GetInvoice",
                 new Args<InvoiceArgs>() { From = "WMS", Url = url, Data = postData, Ctx = whgid }, MethodType.Post);
        }

        /// <summary>
        /// 清结算作废交票接口
        /// </summary>
        /// <param name="url"></param>
        /// <param name="postData"></param>
        /// <param name="whgid"></param>
        /// <returns></returns>
        public TorbezaResult<String> CancelFpInfo(string url, SCM.WMS7.DTO.Query.ReturnInvoiceInfo postData, string whgid)
        {
            // FPDM_FPHM is split on '/': "A/B" gives fpDm "A" and fpHm "B", a value with no '/'
            // puts the same text in both fields, and a null value throws before any request is
            // sent.
            return TorbezaPost<TorbezaResult<String>, Args<CancelInvoiceParameters>>(omsFpUrl, "api/Invoice/CancelInvoice",
                 new Args<CancelInvoiceParameters>() { From = "WMS", Url = url, Data = new CancelInvoiceParameters(){
                     fpDm = postData.FPDM_FPHM.Split('/')?.FirstOrDefault(),
                     fpHm = postData.FPDM_FPHM.Split('/')?.LastOrDefault()
                 }, Ctx = whgid }, MethodType.Post);
        }

        /// <summary>
        /// 获取抬头信息
        /// </summary>
        /// <param name="whid"></param>
        /// <param name="url"></param>
        /// <param name="postData"></param>
        public List<SCM.WMS7.DTO.Query.Company> GetCompanys(string url, string companyName)
        {
            try
            {
                // No Ctx is set here, unlike the invoice calls; the list is read from datas rather
                // than Data because the reply type is TorbezaCompayResult.
                var dataEx = TorbezaPost<TorbezaCompayResult<List<SCM.WMS7.DTO.Query.Company>>, Args<CompanyParameters>>(omsFpUrl, "api/Invoice/GetCompanys",
                 new Args<CompanyParameters>() { From = "WMS", Url = url, Data = new CompanyParameters() { mc = companyName }}, MethodType.Post);
                // Code 0 means success; any other code becomes a BusinessException carrying the
                // service's msg, which the catch below logs and rethrows.
                if (dataEx.code == 0)
                {
                    return dataEx.datas;
                }
                else
                {
                    throw new BusinessException(dataEx.msg);
                }
            }
            catch(Exception e)
            {
                // Logs the exception four ways (full JSON, message, stack trace, inner exception)
                // before rethrowing, so the failure is recorded here whatever the caller does with
                // it.
                LogEx.LogInfo("发票保存异常，异常信息:{0}", Newtonsoft.Json.JsonConvert.SerializeObject(e));
                LogEx.LogInfo($"异常信息Message，{e.Message}");
                LogEx.LogInfo($"异常信息StackTrace，{e.StackTrace}");
                LogEx.LogInfo($"异常信息InnerException，{e.InnerException}");
                // throw e restarts the stack trace at this line for callers; the original trace is
                // kept only in the log written above.
                throw e;
            }
        }

        /// <summary>
        /// 获取抬头信息
        /// </summary>
        /// <param name="whid"></param>
        /// <param name="url"></param>
        /// <param name="postData"></param>
        public SCM.WMS7.DTO.Query.Company GetCompanyInfo(string url, string companyid)
        {
            try
            {
                // Same pattern as GetCompanys, but for one company looked up by id; a success
                // reply without datas returns null.
                var dataEx = TorbezaPost<TorbezaCompayResult<SCM.WMS7.DTO.Query.Company>, Args<CompanyInfoParameters>>(omsFpUrl, "api/Invoice/GetCompanyInfo",
                 new Args<CompanyInfoParameters>() { From = "WMS", Url = url, Data = new CompanyInfoParameters() { companyid = companyid } }, MethodType.Post);
                if (dataEx.code == 0)
                {
                    return dataEx.datas;
                }
                else
                {
                    throw new BusinessException(dataEx.msg);
                }
            }
            catch (Exception e)
            {
                LogEx.LogInfo("发票保存异常，异常信息:{0}", Newtonsoft.Json.JsonConvert.SerializeObject(e));
                LogEx.LogInfo($"异常信息Message，{e.Message}");
                LogEx.LogInfo($"异常信息StackTrace，{e.StackTrace}");
                LogEx.LogInfo($"异常信息InnerException，{e.InnerException}");
                throw e;
            }
        }
    }
    /// <summary>
    /// Invoice code and number for the cancel route; CancelFpInfo fills both from a single
    /// slash-separated string.
    /// </summary>
    public class CancelInvoiceParameters
    {
        public string fpHm { get; set; }
        public string fpDm { get; set; }
    }

    /// <summary>
    /// Body for the company search; the shown callers set only mc and leave appid null.
    /// </summary>
    public class CompanyParameters
    {
        public string mc { get; set; }
        public string appid { get; set; }
    }

    public class CompanyInfoParameters
    {
        public string companyid { get; set; }
        public string appid { get; set; }
    }

    /// <summary>
    /// Envelope for every invoice-service request: From names the sender, Url and Ctx carry caller
    /// values through unchanged, and Data holds the typed payload, serialized as a nested JSON
    /// object.
    /// </summary>
    public class Args<R>
    {
        public string From { get; set; }
        public string Url { get; set; }
        public string Ctx { get; set; }

        public R Data { get; set; }
    }

    /// <summary>
    /// Generic reply whose code is an enum; the company calls treat 0 as success, and Data holds
    /// the payload for the invoice calls.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class TorbezaResult<T>
    {
        /// <summary>
        /// 业务结果
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public SCM.WMS7.DTO.Enum.TorbezaResultCode code { get; set; }

        /// <summary>
        /// 描述
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string msg { get; set; }

        [System.Runtime.Serialization.DataMember]
        public T Data { get; set; }
    }

    /// <summary>
    /// Adds datas alongside the inherited Data, so a reply whose payload field is named datas is
    /// stored here and Data keeps its default.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class TorbezaCompayResult<T> : TorbezaResult<T>
    {
        /// <summary>
        /// 公司抬头集合
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public T datas { get; set; }
    }


    public class InvoiceArgs
    {
        public List<SCM.WMS7.DTO.Query.InvoiceTitle> InvoiceTitles { get; set; }
    }

    /// <summary>
    /// Each GetInstance call creates a new client bound to one plug-in base address; every method
    /// routes through ApiClient.Post with an empty token and the warehouse configuration whModel.
    /// </summary>
    public class WSClient
    {
        private static readonly WSClient instance = null;
        private string WSPlugInUrl;

        private WSClient(string plugInUrl)
        {
            this.WSPlugInUrl = plugInUrl;
        }
        public static WSClient GetInstance(string plugInUrl)
        {
            return new WSClient(plugInUrl);
        }

        #region OgReport==>原产地报关单
        /// <summary>
        /// 搜索原产地报关单信息
        /// </summary>
        /// <param name="searchParameters">searchParameters</param>
        /// <param name="whModel">whModel</param>
        /// <returns>List<OgReportEditDTO></returns>
        public List<SCM.WMS7.DTO.Edit.OgReportEditDTO> SearchOgReportDatas(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters, RoleManage.DTO.WHConfigQueryDTO whModel)
        {
            // The token is an empty string and isApis is false.
            var ret = ApiClient.Post<PageResult<SCM.WMS7.DTO.Edit.OgReportEditDTO>, Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters>(
                WSPlugInUrl, "OGReport/SearchOgReportDatas", searchParameters, "", false, whModel);

            // On success the server's page info is copied into the caller's searchParameters, so
            // the caller reads totals through the object it passed in; on failure the method
            // returns null and leaves PageInfo as it was.
            if (ret.Success)
            {
                searchParameters.PageInfo = ret.v.Page;
                return ret.v.ListValue;
            }
            return null;
        }

        /// <summary>
        /// 修改原产地报关单为已制单
        /// </summary>
        /// <param name="ids">ids</param>
        /// <param name="whModel">whModel</param>
        /// <returns>bool</returns>
        public bool UpdateOgReportIsBill(List<string> ids, RoleManage.DTO.WHConfigQueryDTO whModel)
        {
            // The fifth argument is true here, unlike the searches; a failed call and a false
            // result both produce false.
            var ret = ApiClient.Post<bool, List<string>>(WSPlugInUrl, "OGReport/UpdateOgReportIsBill", ids, "", true, whModel);

            return ret.Success && ret.v;
        }
        #endregion

        #region SMTHT==>海关三单对碰货物明细
        /// <summary>
        /// 搜索海关三单对碰货物明细信息
        /// </summary>
        /// <param name="searchParameters">searchParameters</param>
        /// <param name="whModel">whModel</param>
        /// <returns>List<SMTHTInfoQueryDTO></returns>
        public List<SCM.WMS7.DTO.Query.SMTHTInfoQueryDTO> SearchSMTHTDatas(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters, RoleManage.DTO.WHConfigQueryDTO whModel)
        {
            var ret = ApiClient.Post<PageResult<SCM.WMS7.DTO.Query.SMTHTInfoQueryDTO>, Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters>(
                WSPlugInUrl, "SMTHTInfo/SearchSMTHTDatas", searchParameters, "", false, whModel);

            // Same contract as SearchOgReportDatas: paging info is written back on success, and
            // null is returned otherwise.
            if (ret.Success)
            {
                searchParameters.PageInfo = ret.v.Page;
                return ret.v.ListValue;
            }
            return null;
        }
        #endregion
    }
}

// Stand-in for another system of the suite (SCM.WebWork.Jobs.UserJob.SolnoRen.DTO, the order system's API
// helper), which can't be had. Calls go over HTTP to the order system's address from the host's settings
// (SCM.StandIns.SuiteSettings, "Suite:Urls:Oms", default 127.0.0.1); the token is the tenant's from the same
// settings.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SCM.StandIns;

namespace SCM.WebWork.Jobs.UserJob.SolnoRen.DTO
{
    public static class OmsApiHelpper
    {
        public const string UrlName = "Oms";

        /// <summary>The tenant's order-system token; null when the tenant lists none.</summary>
        public static string GetToken(string ttid, bool refresh)
        {
            return SuiteSettings.FindTenant(ttid)?.OmsToken;
        }

        /// <summary>
        /// Posts the envelope as JSON to the order system's path and reads its answer; a call that fails
        /// (no answer, an error status, an answer that is not the expected JSON) gives IsSuccess false and the
        /// reason in msg.
        /// </summary>
        public static OmsApiResult<TResult> GetApiData<TArgs, TResult>(string path, OmsApiArgs<TArgs> args, int timeout = 30)
        {
            var url = SuiteSettings.GetUrl(UrlName) + "/" + (path ?? string.Empty).TrimStart('/');
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeout > 0 ? timeout : 30) })
                using (var content = new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8, "application/json"))
                using (var response = client.PostAsync(url, content).GetAwaiter().GetResult())
                {
                    var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                        return new OmsApiResult<TResult> { IsSuccess = false, msg = $"{(int)response.StatusCode} {response.ReasonPhrase}: {body}" };
                    return JsonConvert.DeserializeObject<OmsApiResult<TResult>>(body)
                           ?? new OmsApiResult<TResult> { IsSuccess = false, msg = "empty answer from " + url };
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException)
            {
                return new OmsApiResult<TResult> { IsSuccess = false, msg = ex.Message };
            }
        }
    }
}

/*
 * Client for the TMS open API, whose address is the configured TMS URL with "SCM.TMS7.WebApi"
 * replaced by "SCM.TMS7.OpenApi". Push unwraps ResultOfOpenApi replies and raises a
 * BusinessException carrying both errorMessage and errorCode when flag is false. FillHeader adds
 * the current session id as a Token header on top of the headers the base class sets.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.WebApiProxy.ThirdParty;

namespace SCM.WMS7.Proxy.ThirdParty
{
    /// <summary>
    /// TMSApi
    /// </summary>
    public class TMSOpenApiServiceClient : ServiceClient
    {
        /// <summary>
        /// ctor 构造方法
        /// </summary>
        public TMSOpenApiServiceClient() : base(QuantumFrameWorkCoreConfig.GetApiUrl("TMS").Replace("SCM.TMS7.WebApi", "SCM.TMS7.OpenApi"))
        { }

        /// <summary>
        /// push
        /// </summary>
        /// <typeparam name="Response"></typeparam>
        /// <typeparam name="Request"></typeparam>
        /// <param name="relatedUrl"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public override Response Push<Response, Request>(string relatedUrl, Request request)
        {
            var rst = base.Push<ResultOfOpenApi<Response>, Request>(relatedUrl, request);
            if (!rst.flag)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(rst.errorMessage, rst.errorCode);
            }
            return rst.data;
        }

        /// <summary>
        /// Base headers are added first, then the current user session id is sent as Token, and
        /// Authorization carries the fixed text "Token"; the session id is read each time headers
        /// are filled.
        /// </summary>
        protected override void FillHeader(System.Net.Http.HttpClient client)
        {
            base.FillHeader(client);
            client.DefaultRequestHeaders.Add("Token", UserContext.GetUserSessionID());
            client.DefaultRequestHeaders.Add("Authorization", "Token");
        }
    }
}

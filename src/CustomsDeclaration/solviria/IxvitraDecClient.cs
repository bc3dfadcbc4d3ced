/*
 * Client for a configured declaration API that returns only the payload. The constructor reads the
 * base URL from key SCM.DEC, falling back to SCM.Dec, and an API key from the tool configuration.
 * It throws at once if either is empty. Post sends the request and unwraps the CustomerApiResult
 * envelope. A transport error, a null envelope, or any code other than "0" becomes an exception
 * with a localized message that names the method.
 */
using System;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Proxy;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{

    public class IxvitraDecClient
    {
        private readonly string baseUrl;
        private readonly string apiKey;
        public IxvitraDecClient()
        {
            this.baseUrl = QuantumFrameWorkCoreConfig.GetApiUrl("SCM.DEC");
            if (string.IsNullOrEmpty(this.baseUrl))
            {
                this.baseUrl = QuantumFrameWorkCoreConfig.GetApiUrl("SCM.Dec");
            }

            if (string.IsNullOrEmpty(this.baseUrl))
            {
                throw new Exception("请检查QuantumConfig中是否配置SCM.Dec");
            }

            this.apiKey = StandardToolFactory.ToolInstanst["APIKEY"];

            if (string.IsNullOrEmpty(this.apiKey))
            {
                throw new Exception("请检查QuantumConfig中是否配置APIKEY");
            }
        }


        public Response Post<Response, Request>(string methodName, Request request) where Request : class
        {
            CustomerApiResult<Response> result = null;

            try
            {
                // The API key is appended directly to the method name, with no separator, to form
                // the request path.
                result = ApiClient.Post2<CustomerApiResult<Response>, Request>(baseUrl, methodName + apiKey, request);

            }
            catch (Exception ex)
            {
                // Only the method name and the caught exception's message go into the new
                // exception's text.
                throw new Exception(string.Format(C.R("Setting_000734"), methodName, ex.Message));
            }

            if (result == null)
            {
                throw new Exception(string.Format(C.R("Setting_000733"), methodName));
            }
            else if (result.codeString != "0")
            {
                throw new Exception(string.Format(C.R("Setting_000734"), methodName, result.msgString));
            }
            else
            {
                return result.DataObject;
            }
        }
    }
}

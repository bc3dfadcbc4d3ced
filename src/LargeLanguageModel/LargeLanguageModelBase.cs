/*
 * Runs one chat call as a fixed sequence over members that each model client supplies: the address
 * and action, the headers, the request body and the reading of the reply. A copilot message
 * processor may be attached before Call, and each client decides whether its request uses it.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using Quantum.Framework;
using Quantum.Applications.RemotingProxy;
using SCM.WMS7.DTO.Api.LargeLanguageModel;
using SCM.WMS7.Service.LargeLanguageModel.CopilotMessage;

namespace SCM.WMS7.Service.LargeLanguageModel;

public abstract class LargeLanguageModelBase:IILargeLanguageModel
{
    protected abstract string ApiUrl { get;}
    protected abstract string ActionName { get;}
    protected IWmsWorkContext wmsWorkContext;
    /// <summary>
    /// Null until SetCopilotMessageProcessor runs; it must be set before Call to affect that call's
    /// request.
    /// </summary>
    protected ICopilotMessageProcessor copilotMessagePorcessor;
    public LargeLanguageModelBase(IWmsWorkContext wmsWorkContext)
    {
        this.wmsWorkContext = wmsWorkContext;
    }

    public CallResponse Call(string msg)
    {
        var client = new WebApiClient(ApiUrl);
        // Posts to ActionName under ApiUrl. Headers and body are built anew on every Call, so a
        // subclass can sign each request freshly.
        client.CreateHttpClient(ActionName, MethodType.Post, 10, BuildHeads());
        var result = client.Invoke<object, object>(BuilderRequest(msg));
        return BuildResult(result);
    }

    public void SetCopilotMessageProcessor(ICopilotMessageProcessor copilotMessageProcessData)
    {
        this.copilotMessagePorcessor = copilotMessageProcessData;
    }


    protected abstract CallResponse BuildResult(object result);
    protected abstract object BuilderRequest(string msg);
    protected abstract Dictionary<string, string> BuildHeads();
    public string OutputInfo()
    {
        return string.Empty;
    }
}

/*
 * Sends chat completions to a configured copilot endpoint. The base class's Call asks this class
 * for the address, the Token header and the request body, then passes the raw reply to
 * BuildResult. The body puts every message from the attached copilot message processor ahead of
 * the user's text, so the processor's system prompts frame the question.
 */
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore;
using Quantum.Applications.RemotingProxy;
using SCM.WMS7.DTO.Api.LargeLanguageModel;
using SCM.WMS7.Service.LargeLanguageModel.CopilotMessage;

namespace SCM.WMS7.Service.LargeLanguageModel;

public class ChatGptLargeLanguageModel : LargeLanguageModelBase
{
    public ChatGptLargeLanguageModel(Quantum.Framework.IWmsWorkContext wmsWorkContext) : base(wmsWorkContext)
    {
    }

    protected override string ApiUrl
    {
        get
        {
            // The open endpoint comes from the configured address of the role-management API with
            // its name swapped, e.g. a value ending in SCM.RoleManage.Apis/ ends in
            // SCM.RoleManage.OpenApi/; Replace swaps every occurrence.
            var url = QuantumFrameWorkCoreConfig.GetApiUrl("SCM.RoleManage.Apis");
            return url.Replace("SCM.RoleManage.Apis", "SCM.RoleManage.OpenApi");
        }
    }

    protected override string ActionName => "mapi/scm-copilot/default/assistant/chat_completions";

    protected override object BuilderRequest(string msg)
    {
        var request = new ScmCopilotRequest
        {
            messages = GenerateMessage(msg)
        };
        return request;
    }

    private List<ScmCopilotMessageRequest> GenerateMessage(string msg)
    {
        var messages = new List<ScmCopilotMessageRequest>();
        // The processor is null until SetCopilotMessageProcessor runs, and then only the user
        // message is sent.
        var messageProcessorDatas = copilotMessagePorcessor?.GetProcessData();
        if (messageProcessorDatas != null)
        {
            messages.AddRange(messageProcessorDatas);
        }

        messages.Add(new ScmCopilotMessageRequest
        {
            role = "user",
            content = msg
        });

        return messages;
    }

    protected override Dictionary<string, string> BuildHeads()
    {
        return new Dictionary<string, string> { { "Authorization", "Token " + wmsWorkContext.Identity.Ssid } };
    }

    /// <summary>
    /// Takes the first choice's message text; a reply without that path leaves Content null.
    /// </summary>
    protected override CallResponse BuildResult(object result)
    {
        return new CallResponse()
        {
            Content = ((JToken)(result as JObject))?.SelectToken("choices[0].message.content")?.ToString()
        };
    }
}

/*
 * Maps a large-language-model call method to the message processor whose system prompts frame that
 * call. QuickSearch is the only method with one, and each call to GetInterface returns a new
 * processor, so its cached menu list lasts for that one client.
 */
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.LargeLanguageModel.CopilotMessage;

public class CopilotMessageProcessorFactory
{
    private IWmsWorkContext workContext;

    public CopilotMessageProcessorFactory(IWmsWorkContext workContext)
    {
        this.workContext = workContext;
    }

    /// <summary>
    /// The system message processor of a call method.
    /// </summary>
    public SCM.WMS7.DTO.Api.LargeLanguageModel.ICopilotMessageProcessor GetInterface(SCM.WMS7.DTO.Enum.LargeLanguageModelCallMethod callMethod)
    {
        switch (callMethod)
        {
            case SCM.WMS7.DTO.Enum.LargeLanguageModelCallMethod.QuickSearch:
                return new QuickSearchCopilotMessageProcessor();
            // Any other method fails with a business exception that names the method.
            default:
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("大模型调用方式[{0}]没有消息处理"), callMethod));
        }
    }
}

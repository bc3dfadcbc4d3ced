using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.LargeLanguageModel.CopilotMessage;

/// <summary>
/// Supplies the system message processor for each call method, bound to the current work context.
/// </summary>
public class CopilotMessageProcessorFactory
{
    private IWmsWorkContext workContext;

    public CopilotMessageProcessorFactory(IWmsWorkContext workContext)
    {
        this.workContext = workContext;
    }
}

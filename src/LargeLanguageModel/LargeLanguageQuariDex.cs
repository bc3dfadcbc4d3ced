using Quantum.Framework;
using SCM.WMS7.Model.StaticDatas;
using SCM.WMS7.Service.LargeLanguageModel.CopilotMessage;

namespace SCM.WMS7.Service.LargeLanguageModel;

/// <summary>
/// Supplies the model client for a request, bound to the current work context.
/// </summary>
public class LargeLanguageQuariDex
{
    private IWmsWorkContext workContext;

    public LargeLanguageQuariDex(IWmsWorkContext workContext)
    {
        this.workContext = workContext;
    }

    /// <summary>
    /// A new model client for one call: the ChatGPT-style client, whose address comes from the
    /// settings.
    /// </summary>
    public IILargeLanguageModel CreateInstance()
    {
        return new ChatGptLargeLanguageModel(workContext);
    }
}

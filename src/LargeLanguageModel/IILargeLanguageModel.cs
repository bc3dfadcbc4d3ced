/*
 * Language model access: Call sends a message and returns a CallResponse, and
 * SetCopilotMessageProcessor supplies the copilot message processor.
 */
using SCM.WMS7.DTO.Api.LargeLanguageModel;
using SCM.WMS7.Service.LargeLanguageModel.CopilotMessage;

namespace SCM.WMS7.Service.LargeLanguageModel;

/// <summary>
/// ai大模型接口
/// </summary>
public interface IILargeLanguageModel
{
    CallResponse Call(string msg);

    /// <summary>
    /// 设置消息处理器(与前者唯一定义的关系)
    /// </summary>
    /// <param name="copilotMessageProcessData"></param>
    void SetCopilotMessageProcessor(ICopilotMessageProcessor copilotMessageProcessData);
}

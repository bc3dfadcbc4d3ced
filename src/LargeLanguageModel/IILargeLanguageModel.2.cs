/*
 * Declares a client that sends a message string and returns a CallResponse; a copilot message
 * processor can be set on it.
 */
using SCM.WMS7.DTO.Api.LargeLanguageModel;
using SCM.WMS7.Service.LargeLanguageModel.CopilotMessage;

namespace SCM.WMS7.Service.LargeLanguageModel
{
    public interface IILargeLanguageModel
    {
        CallResponse Call(string msg);
        void SetCopilotMessageProcessor(ICopilotMessageProcessor copilotMessageProcessData);
    }
}

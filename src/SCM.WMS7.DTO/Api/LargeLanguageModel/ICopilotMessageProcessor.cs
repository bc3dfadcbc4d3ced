/*
 * Contract whose implementers return a list of ScmCopilotMessageRequest items.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.LargeLanguageModel
{
    public interface ICopilotMessageProcessor
    {
        List<ScmCopilotMessageRequest> GetProcessData();
    }
}

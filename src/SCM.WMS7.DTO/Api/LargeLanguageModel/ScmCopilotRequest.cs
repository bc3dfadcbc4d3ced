/*
 * Wraps the ordered list of ScmCopilotMessageRequest messages for one request.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.LargeLanguageModel
{
    public class ScmCopilotRequest
    {
        public List<ScmCopilotMessageRequest> messages { get; set; }
    }
}

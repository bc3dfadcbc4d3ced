/*
 * One message made of a role string and a content string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.LargeLanguageModel
{
    public class ScmCopilotMessageRequest
    {
        public string content { get; set; }
        public string role { get; set; }
    }
}

/*
 * Message list plus a model name string for one language-model request.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.LargeLanguageModel
{
    public class ZPLargeLanguageModelRequest
    {
        public List<ZPLargeLanguageModelMessageRequest> messages { get; set; }
        public string model { get; set; }
    }
}

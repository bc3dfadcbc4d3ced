/*
 * Reports the outcome of choosing a receiving strategy; Successful defaults to false, and the
 * message and option strings stay null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceivingStrategyResult
    {
        public string Message { get; set; }
        public string PromptOptions { get; set; }
        public string ReceivingStrategy { get; set; }
        public bool Successful { get; set; }
    }
}

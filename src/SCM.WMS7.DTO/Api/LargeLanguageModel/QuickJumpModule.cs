/*
 * Carries a nullable Flag, a message, an operation name, module names and a list of dynamic-search
 * ConditionItem filters. Flag has three states: true, false and null.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.LargeLanguageModel
{
    public class QuickJumpModule
    {
        public bool? Flag { get; set; }
        public List<string> Module { get; set; }
        public string Msg { get; set; }
        public string Operation { get; set; }
        public List<global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> Search { get; set; }
    }
}

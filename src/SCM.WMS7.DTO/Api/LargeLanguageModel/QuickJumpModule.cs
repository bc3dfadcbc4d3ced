using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.LargeLanguageModel
{
    public class QuickJumpModule
    {
        public bool? Flag { get; set; }
        public string Module { get; set; }
        public string Msg { get; set; }
        public string Operation { get; set; }
        public global::Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters Search { get; set; }
    }
}

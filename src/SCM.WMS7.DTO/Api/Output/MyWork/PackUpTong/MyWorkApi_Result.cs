/*
 * Returns a pick task id and language with three SkipResult targets: the next location, the next
 * SKU and the skipped SKU. Each target stays null unless assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Output.MyWork.PackUpTong
{
    public class MyWorkApi_Result
    {
        public string lang { get; set; }
        public string pickTaskId { get; set; }
        public SkipResult.SkipNextLocInfo skipNextLocTask { get; set; }
        public SkipResult.SkipSkuInfo skipNextSkuTask { get; set; }
        public SkipResult.SkipSkuInfo skipSkuTask { get; set; }
    }
}

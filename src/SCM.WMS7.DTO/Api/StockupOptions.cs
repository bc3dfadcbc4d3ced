/*
 * Gathers switches for a stockup run: allocate and stockup rule IDs, a nullable StockupType and
 * eight bool flags such as manual, whole-inventory and whole-order LPN stockup. Every flag
 * defaults to false, so an options object built without setters turns all of them off.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class StockupOptions
    {
        public string AllocateRuleId { get; set; }
        public bool IsAllStockuped { get; set; }
        public bool IsGenerateDeviceTask { get; set; }
        public bool IsManual { get; set; }
        public bool IsReduceAllUnCompletedStockupDetail { get; set; }
        public bool IsSkipNotStockuped { get; set; }
        public bool IsWholeInvStockup { get; set; }
        public bool IsWholeOrderLpnStockUp { get; set; }
        public bool PickBySkipStep { get; set; }
        public string StockupRuleId { get; set; }
        public StockupOptionType? StockupType { get; set; }
    }
}

/*
 * Wraps a web call's answer: untyped DATA, its id, an error message, IS_OK as a string rather than
 * a bool, and a stock-up detail query.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.Customization.Jalvovik
{
    public class YYWebApiResult
    {
        public object DATA { get; set; }
        public string DATA_ID { get; set; }
        public string ERROR_MSG { get; set; }
        public string IS_OK { get; set; }
        public global::Quantum.FrameWorkCore.EFEx.DynamicSearch.ShippingStockupDetailQueryDTOEx ShippingStockupDetailQuery { get; set; }
    }
}

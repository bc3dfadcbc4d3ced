/*
 * Names a stockup order and its line ids, which are held in one string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    public class StockupOrderIdInfo
    {
        public string OrderId { get; set; }
        public string LineIds { get; set; }
    }
}

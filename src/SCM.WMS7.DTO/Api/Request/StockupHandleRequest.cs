/*
 * Wraps a list of stockup order references; the list is null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    public class StockupHandleRequest
    {
        public List<StockupOrderIdInfo> OrderIdInfos { get; set; }
    }
}

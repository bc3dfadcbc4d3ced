using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    public class StockupHandleRequest
    {
        public string OrderIdInfos { get; set; }
    }
}

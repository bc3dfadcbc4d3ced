using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.QueryInfo
{
    public class WaybillResponse
    {
        public string wLogisticsPreResponse { get; set; }
    }
}

using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SkuSprayingInfo
    {
        public string SkuLot { get; set; }
    }
}

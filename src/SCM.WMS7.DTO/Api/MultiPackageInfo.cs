using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class MultiPackageInfo
    {
        public decimal? multiPackageQty { get; set; }
        public string weight { get; set; }
    }
}

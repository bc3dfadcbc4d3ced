using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class XFRequestItem
    {
        public string VAPPID { get; set; }
        public string VAPPKey { get; set; }
        public string VPacknum { get; set; }
        public decimal? VWeight { get; set; }
    }
}

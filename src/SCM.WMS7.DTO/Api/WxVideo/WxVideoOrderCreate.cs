using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.WxVideo
{
    public class WxVideoOrderCreate
    {
        public string errcode { get; set; }
        public string errmsg { get; set; }
    }
}

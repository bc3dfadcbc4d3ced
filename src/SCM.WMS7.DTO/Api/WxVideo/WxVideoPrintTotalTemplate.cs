using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.WxVideo
{
    public class WxVideoPrintTotalTemplate
    {
        public string template_list { get; set; }
    }
}

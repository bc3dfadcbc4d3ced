/*
 * One template_id with an is_default flag, which is false unless set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.WxVideo
{
    public class WxVideoPrintTemplate
    {
        public bool is_default { get; set; }
        public string template_id { get; set; }
    }
}

/*
 * Groups WxVideoPrintTemplate entries in template_list, which is null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.WxVideo
{
    public class WxVideoPrintTotalTemplate
    {
        public List<WxVideoPrintTemplate> template_list { get; set; }
    }
}

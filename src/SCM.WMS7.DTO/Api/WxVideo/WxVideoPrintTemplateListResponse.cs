/*
 * Holds total_template, a list of groups that each carry their own template_list.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.WxVideo
{
    public class WxVideoPrintTemplateListResponse
    {
        public List<WxVideoPrintTotalTemplate> total_template { get; set; }
    }
}

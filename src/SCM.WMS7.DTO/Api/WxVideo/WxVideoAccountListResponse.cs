/*
 * Wraps account_list, a list of WxVideoAccount entries that is null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.WxVideo
{
    public class WxVideoAccountListResponse
    {
        public List<WxVideoAccount> account_list { get; set; }
    }
}

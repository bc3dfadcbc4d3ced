/*
 * Holds a single access_token string, which is null when not set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.WxVideo
{
    public class WxVideoAccessToken
    {
        public string access_token { get; set; }
    }
}

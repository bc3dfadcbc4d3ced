/*
 * One account entry with an account ID, a shop ID and a nested sender address.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.WxVideo
{
    public class WxVideoAccount
    {
        public string acct_id { get; set; }
        public WxVideoSenderAddress sender_address { get; set; }
        public string shop_id { get; set; }
    }
}

/*
 * A sender address split into province, city and county strings, plus the address line.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.WxVideo
{
    public class WxVideoSenderAddress
    {
        public string address { get; set; }
        public string city { get; set; }
        public string county { get; set; }
        public string province { get; set; }
    }
}

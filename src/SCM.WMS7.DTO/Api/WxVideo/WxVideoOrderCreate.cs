/*
 * Holds errcode and errmsg alongside waybill_id and print_info; errcode is an int, so it reads 0
 * when left unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.WxVideo
{
    public class WxVideoOrderCreate
    {
        public int errcode { get; set; }
        public string errmsg { get; set; }
        public string print_info { get; set; }
        public string waybill_id { get; set; }
    }
}

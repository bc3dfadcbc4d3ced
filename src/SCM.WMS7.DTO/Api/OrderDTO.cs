/*
 * Wraps a TMSDeliverGoodsOrderReqeustDTO payload together with a token string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class OrderDTO
    {
        public TMSDeliverGoodsOrderReqeustDTO data { get; set; }
        public string token { get; set; }
    }
}

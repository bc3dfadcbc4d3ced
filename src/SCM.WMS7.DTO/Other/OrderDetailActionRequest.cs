/*
 * Groups several order detail action orders under one operator id for a single request.
 */
using SCM.WMS7.DTO.Api;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class OrderDetailActionRequest
    {
        public List<OrderDetailActionOrder> Orders { get; set; }
        public string OperatorId { get; set; }
    }
}

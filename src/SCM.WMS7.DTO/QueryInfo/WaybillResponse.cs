/*
 * Wraps a list of LogisticsPreResponse items, which is null until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.QueryInfo
{
    public class WaybillResponse
    {
        public List<LogisticsPreResponse> wLogisticsPreResponse { get; set; }
    }
}

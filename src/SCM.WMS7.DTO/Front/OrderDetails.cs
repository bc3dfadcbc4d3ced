/*
 * Identifies an order and its lines by internal and external ids; internal line ids are nullable
 * decimals, while external ones are strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Front
{
    public class OrderDetails
    {
        public List<string> ExternalLineIds { get; set; }
        public string ExternalOrderId { get; set; }
        public List<decimal?> LineIds { get; set; }
        public string OrderId { get; set; }
    }
}

/*
 * Identifies one order by OrderId with a GUID list, a QC_ID, and two separate line-id lists,
 * LineIds and LINE_IDS.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class OrderIdInfo
    {
        public List<string> GuIds { get; set; }
        public List<decimal> LineIds { get; set; }
        public string OrderId { get; set; }
        public List<decimal> LINE_IDS { get; set; }
        public string QC_ID { get; set; }
    }
}

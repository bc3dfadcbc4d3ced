/*
 * Identifies tally work by an LPN, one order id or a list of order ids, tagged with a
 * TallyOrderIdType.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    public class TallyOrderIdInfo
    {
        public string LpnId { get; set; }
        public string OrderId { get; set; }
        public List<string> OrderIds { get; set; }
        public TallyOrderIdType Type { get; set; }
    }
}

/*
 * Pairs an order line number with a location; LINE_ID reads 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.Owner
{
    public class ModifyDetailInfo
    {
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
    }
}

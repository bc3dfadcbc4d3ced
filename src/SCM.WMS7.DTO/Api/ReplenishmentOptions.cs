/*
 * Carries the from and to LPN ids and locations for a replenishment move, with OrgFromLpnId and
 * OrgToLoc held beside them and a split flag that defaults to false.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReplenishmentOptions
    {
        public string FromLpnId { get; set; }
        public bool IsSplitNew { get; set; }
        public string OrgFromLpnId { get; set; }
        public string OrgToLoc { get; set; }
        public string ToLoc { get; set; }
        public string ToLpnId { get; set; }
    }
}

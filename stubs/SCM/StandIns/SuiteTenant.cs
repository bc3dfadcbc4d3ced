// Part of the stand-ins for the other systems of the suite (tenant service): one tenant as the host's
// settings list it (section "Suite:Tenants").
using System.Collections.Generic;

namespace SCM.StandIns
{
    public class SuiteTenant
    {
        public string TTID { get; set; }
        public string Name { get; set; }
        /// <summary>The token the tenant's calls to the order system (OMS) carry.</summary>
        public string OmsToken { get; set; }
        /// <summary>The systems of the suite the tenant works with (SYS_ID of its workstations: WMS, TMS, ...); none listed means WMS.</summary>
        public List<string> Systems { get; set; }
        /// <summary>Formats by name: Quantity, WeightVolume, UnitPrice, Money, Aging, DateFormatString.</summary>
        public Dictionary<string, string> FormatSetting { get; set; } = new Dictionary<string, string>();
    }
}

/*
 * Plain data carriers for putaway strategies. One holds a location with the adjoining locations it
 * occupies. The other passes location ids and a rule detail to SetOptions.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.PutawayStrategy
{
    public class PutawayStrategyProvider
    {
        public string Loc { get; set; }
        /// <summary>
        /// 占用的相邻库位
        /// </summary>
        public List<string> OccupyAdjoinLocs { get; set; }
    }

    public class PtStrategyOptions
    {
        public List<string> LocIds { get; set; }
        public putaway_rule_detail Rule { get; set; }
    }
}

/*
 * Plain data holders: one pairs a putaway rule condition with a grouping key, the other carries
 * putaway type, a priority passage number, the rule detail and a list of passage priorities.
 */
using System.Collections.Generic;
using System.Data;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.PutawayOrder.Config;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Basis.NoticeMessageConfig;

namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    public class PutawayLocGroupProvider
    {
        /// <summary>
        /// 上架规则条件
        /// </summary>
        public string RuleCondition { get; set; }

        /// <summary>
        /// 区分分组的条件
        /// </summary>
        public string GroupIdentify { get; set; }
    }

    public  class PutawayOptions
    {
        public string PutawayType { get; set; }
        /// <summary>
        /// Single priority passage, distinct from PriorityPassageList below, which holds several
        /// decimal values.
        /// </summary>
        public int PriorityPassage { get; set; }
        public putaway_rule_detail Rule { get; set; }
        /// <summary>
        /// 优先级
        /// </summary>
        public List<decimal> PriorityPassageList { get; set; }
    }
}

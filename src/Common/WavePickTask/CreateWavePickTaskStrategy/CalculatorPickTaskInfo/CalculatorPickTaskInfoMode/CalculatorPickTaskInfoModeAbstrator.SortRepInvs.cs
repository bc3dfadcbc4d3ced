using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
    public abstract partial class CalculatorPickTaskInfoModeAbstrator
    {
        /// <summary>
        /// 补货库存排序: the stock for the rule's location ordered by the rule's rotation rule, rows of one
        /// LPN/location/pack merged (GroupRepInv, kept in InvGroups with their available qty), kept in RepInvs
        /// under the rule's location and the rotation rule recorded for the rule. When the location is shared
        /// with a mode that already keeps stock for it, that stock is used.
        /// </summary>
        protected List<vinventory> SortRepInvs(IEnumerable<vinventory> invs, sku_replenishment skuRep, bool isSharedLoc)
        {
            if (isSharedLoc && RepInvs.ContainsKey(skuRep.LOC))
            {
                return RepInvs[skuRep.LOC];
            }
            var rotations = string.IsNullOrEmpty(skuRep.ROTATION_RULE_ID) ? new List<rotation_rule_detail>() : CacheMethod.GetRotationRuleDetailList(skuRep.ROTATION_RULE_ID, unity) ?? new List<rotation_rule_detail>();
            var sorts = rotations.OrderBy(n => n.EXECUTE_SEQ_NO).Select(n => new PageInfo { SortField = n.ROTATION_FIELD, SortDirection = n.SORT_MODE_SC }).ToList();
            var groups = new Dictionary<vinventory, List<vinventory>>();
            var repInvs = GroupRepInv(CommonMethod.OrderByType(invs, sorts), groups);
            foreach (var group in groups)
            {
                InvGroups[group.Key] = new Tuple<List<vinventory>, decimal>(group.Value, group.Key.AVAILABLE_QTY.GetValueOrDefault());
            }
            RepInvs[skuRep.LOC] = repInvs;
            SkuRepRotationRuleIdGroup[skuRep] = skuRep.ROTATION_RULE_ID;
            return repInvs;
        }
    }
}

/*
 * Default strategy when no aisle sequence applies: it keeps the input order and only filters by
 * the rule's allowed aisles.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.AllocateLocGroup
{
    /// <summary>
    /// 无排道时的默认序列
    /// </summary>
    public class AllocateNoneLocGroup : AllocateLocGroupBase
    {
        public AllocateNoneLocGroup(IWmsWorkContext unity) : base(unity)
        {
        }
        public override IEnumerable<vinventory> GenerateInvs(IEnumerable<vinventory> invs)
        {
            // Null means the rule restricts no aisles, so every row passes unchanged.
            if (RulePassages != null)
            {
                if (!RulePassages.Any())
                {
                    return new List<vinventory>();
                }
                var dic = GetInvPassageDic(invs);
                // The decimal aisle is converted before matching. Rows without a positive aisle
                // are dropped here too.
                return dic.Where(x => RulePassages.Contains(x.Value.ToIntNum())).Select(x => x.Key);
            }

            return invs;
        }
    }
}

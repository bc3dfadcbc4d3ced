/*
 * Reorders the base strategy's put-away locations by each location's ABC class, with the class
 * sequence chosen from the SKU's ABC rule. BuildLoc reads LOC_ABC_SC for the candidate locations
 * and walks the sequence from GetLocABCSequences. For each class it appends the matching
 * candidates, so they come out group by group while keeping their original order within a group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensalor.Framework;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.WebWork;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    /// <summary>
    /// 上架货位推荐策略-具体货位货品ABC顺序
    /// </summary>
    public class SkuABCFunction : PutawayConfigureRuleStrategy
    {
        public SkuABCFunction(
            IWmsWorkContext unity) : base(unity)
        {
        }

        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            var locs = base.BuildLoc(request);
            if (!locs.Any())
            {
                return locs;
            }
            List<string> suggestlocs = new List<string>();
            var queryableLoc = aini.GetQueryableByQuery<location>(x => locs.Contains(x.LOC));
            var locList = queryableLoc.Select(x => new { LOC = x.LOC, LOC_ABC_SC = x.LOC_ABC_SC }).ToList();
            var skuAbc = ownerInfo.GetSkuRule(request.OwnerId, request.SkuId)?.ABC;
            foreach (var item in GetLocABCSequences(skuAbc))
            {
                // A null class is compared as an empty string, so unclassified locations fall into
                // the "" group.
                var itemLocs = locList.Where(x => (GetRealString(x.LOC_ABC_SC)) == item).Select(x =>x.LOC).ToList();
                //locs中，根据本次循序获取
                suggestlocs.AddRange(locs.Where(x => itemLocs.Contains(x)));
            }
            // Candidates whose class is not A, B, C or empty match no group and are dropped.
            return suggestlocs;
        }

        /// <summary>
        /// 货品ABC优先顺序
        /// 按顺序找到具体货位列表
        /// </summary>
        /// <param name="skuABC"></param>
        /// <returns></returns>
        private List<string> GetLocABCSequences(string skuABC )
        {
            // Example: SKU class B gives the order B, C, unclassified, A. A missing SKU rule or
            // any other value uses the default order.
            switch (skuABC)
            {
                case "A":
                    return new List<string>() { "A", "B", "C", ""};
                case "B":
                    return new List<string>() { "B", "C", "", "A" };
                case "C":
                    return new List<string>() { "C", "B", "", "A" };
                default:
                    return new List<string>() { "", "C", "B", "A" };
            }
        }

        /// <summary>
        /// 防止空
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string GetRealString(string str)
        {
            if (!string.IsNullOrEmpty(str)) return str;
            return string.Empty;
        }

    }
}

/*
 * Finds the fewest areas whose SKU sets together cover every SKU in the given area infos, by
 * backtracking over area ids in sorted order. Group resets the search fields, runs DFS, keeps only
 * the combinations of minimal size, and attaches each chosen area's info. The Count in the result
 * is that minimal size, or 0 for empty input.
 */
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.DecideSelectAreaProcess
{
    /// <summary>
    /// 选择库区过程
    /// </summary>
    public class SelectAreaProcessor
    {
        /// <summary>
        /// 库区id
        /// </summary>
        List<AreaGroupResult> resultAreaIds;
        List<string> areaIds;
        List<string> skuIds;
        List<AreaAllocateInfo> areaInfos;
        int minCount = 0;

        /// <summary>
        /// 拣货单分配库区适配
        /// </summary>
        /// <param name="areaInfos"></param>
        /// <returns></returns>
        public SelectAreaResult Group(List<AreaAllocateInfo> areaInfos)
        {
            resultAreaIds = new List<AreaGroupResult>();

            if (areaInfos.Count == 0)
            {
                return new SelectAreaResult() { Groups = resultAreaIds, Count = 0 };
            }

            areaIds = areaInfos.Select(n => n.AreaId).OrderBy(n => n).ToList();
            skuIds = areaInfos.SelectMany(n => n.SkuIds).Distinct().ToList();
            this.areaInfos = areaInfos;
            // Starting one above the area count lets even the combination of all areas be
            // recorded.
            this.minCount = areaIds.Count + 1;
            DFS(0, new HashSet<string>(), new List<string>());
            //最优库区
            if (resultAreaIds.Count > 0)
            {
                // DFS can record larger combinations before a smaller one lowers minCount, so
                // those are dropped here. For example, with areas A{s1,s2}, B{s2} and C{s3}, the
                // combination A,B,C is found first (minCount 3), then A,C (minCount 2). B,C fails
                // to cover s1, so only A,C is kept.
                resultAreaIds = resultAreaIds.Where(n => n.AreaIds.Count == minCount).ToList();
            }

            SetAreaInfo(areaInfos);

            return new SelectAreaResult() { Groups = resultAreaIds, Count = minCount };
        }
        /// <summary>
        /// 选区信息设置
        /// </summary>
        /// <param name="areaInfos"></param>
        private void SetAreaInfo(List<AreaAllocateInfo> areaInfos)
        {
            //设置拣货信息
            for (int i = 0; i < resultAreaIds.Count; i++)
            {
                resultAreaIds[i].AreaInfos = resultAreaIds[i].AreaIds.ToDictionary(n => n
                    , n => areaInfos.First(m => m.AreaId == n));
            }
        }

        /// <summary>
        /// 深度优先遍历库区搭配
        /// </summary>
        private void DFS(int start, HashSet<string> areaSkuIds, List<string> selectAreaIds)
        {
            if (areaSkuIds.Count == skuIds.Count)
            {
                minCount = Math.Min(minCount, selectAreaIds.Count);
                resultAreaIds.Add(new AreaGroupResult()
                {
                    AreaIds = new List<string>(selectAreaIds)
                });
                return;
            }
            // A branch already at the best size cannot produce a smaller cover, so it stops here.
            if (selectAreaIds.Count >= minCount)
            {
                return;
            }
            for (int i = start; i < areaIds.Count; i++)
            {
                // The copy restores the covered set after the recursive call has added to it. This
                // way the next sibling area starts from the parent's coverage.
                HashSet<string> backAreaSkuIds = new HashSet<string>(areaSkuIds);
                foreach (var id in areaInfos.First(n => n.AreaId == areaIds[i]).SkuIds)
                {
                    areaSkuIds.Add(id);
                }
                selectAreaIds.Add(areaIds[i]);                        //记录值

                DFS(i + 1, areaSkuIds, selectAreaIds);                           //搜索

                selectAreaIds.Remove(areaIds[i]);                     // 回溯，注意只删除末尾的元素就可以
                areaSkuIds = backAreaSkuIds;
            }
        }
    }
}

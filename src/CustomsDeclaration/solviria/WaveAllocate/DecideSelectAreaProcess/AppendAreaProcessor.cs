/*
 * Extends a primary area group with areas taken from a candidate selection. The public Append
 * picks the candidate group whose AreaIds overlap the primary group's AreaIds the most. It records
 * that overlap in AppendAreaIds and adds the candidate group's other areas to both AppendAreaIds
 * and AllAreaIds. When nothing overlaps, the caller-supplied function chooses which group to add
 * instead. The primary AreaGroupResult is changed in place and returned.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.PreAllocateSku;
using System;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.DecideSelectAreaProcess
{
    /// <summary>
    /// 合并分组
    /// </summary>
    public class AppendAreaProcessor
    {
        /// <summary>
        /// On a tie the first group found is kept, because only a strictly larger overlap replaces
        /// the current best. Example: AreaIds A,B compared with groups B,C and A,B,D picks A,B,D,
        /// with overlap A,B.
        /// </summary>
        public AreaGroupResult Append(AreaGroupResult areaResults, SelectAreaResult appendAreaResult, Func<SelectAreaResult, AreaGroupResult> noIntersectionFunc)
        {
            AreaGroupResult mostIntersectionGroup = null;
            List<string> mostIntersectionAreaIds = new List<string>();
            foreach (AreaGroupResult group in appendAreaResult.Groups)
            {
                IEnumerable<string> intersections = areaResults.AreaIds.Intersect(group.AreaIds);
                if (intersections.Count() > mostIntersectionAreaIds.Count)
                {
                    mostIntersectionGroup = group;
                    mostIntersectionAreaIds = intersections.ToList();
                }
            }

            // Both lists are rebuilt on every call, so areas appended by an earlier call are
            // dropped. AllAreaIds starts as a copy, so adding to it leaves AreaIds unchanged.
            areaResults.AppendAreaIds = new List<string>();
            areaResults.AllAreaIds = new List<string>(areaResults.AreaIds);
            if (mostIntersectionAreaIds.Count == 0)//没有交集，直接插入一个最近的数据进去
            {
                AreaGroupResult noIntersectGroup = noIntersectionFunc.Invoke(appendAreaResult);
                foreach (string areaId in noIntersectGroup.AreaIds)
                {
                    areaResults.AppendAreaIds.Add(areaId);
                    areaResults.AllAreaIds.Add(areaId);
                }

                areaResults.OtherAreaInfos = noIntersectGroup.AreaInfos;
            }
            else
            {
                //存在交集，则插入交集库位，并插入其它库位
                areaResults.AppendAreaIds.AddRange(mostIntersectionAreaIds);
                Append(areaResults, mostIntersectionGroup);
            }
            return areaResults;
        }

        /// <summary>
        /// 合并2组数据
        /// </summary>
        private void Append(AreaGroupResult areaResults, AreaGroupResult appendGroup)
        {
            if (appendGroup == null) { return; }
            //将库存拆分到尽可能少的库位存储，可以提高数据缩短分批次数量
            foreach (KeyValuePair<string, AreaAllocateInfo> item in appendGroup.AreaInfos)
            {
                // Areas already keyed in the primary group's AreaInfos are skipped; every other
                // area of the chosen group is added to both lists.
                if (!areaResults.AreaInfos.ContainsKey(item.Key))
                {
                    areaResults.AppendAreaIds.Add(item.Key);
                    areaResults.AllAreaIds.Add(item.Key);
                }
            }

            // OtherAreaInfos points at the chosen group's own dictionary, not a copy of it.
            areaResults.OtherAreaInfos = appendGroup.AreaInfos;
        }
    }
}

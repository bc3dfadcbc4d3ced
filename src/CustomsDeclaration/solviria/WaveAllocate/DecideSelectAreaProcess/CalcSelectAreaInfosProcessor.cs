/*
 * Thins out each candidate group so that a SKU held by several areas stays only in the area with
 * the earliest MinProductDate for it. Calcuator compares the group's areas pairwise. RemoveSkuIds
 * drops each shared SKU from the later area and deletes any area left with no SKU. Before the
 * first change to an area within a group, SetChangeAreaInfo replaces it with a fresh copy. Because
 * of that copy, AreaAllocateInfo objects still referenced elsewhere are not edited; only the
 * group's own AreaInfos entries change.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.DecideSelectAreaProcess
{
    public class CalcSelectAreaInfosProcessor
    {
        /// <summary>
        /// 计算，库存尽量只出现在一个库位中，降低集货区压力
        /// </summary>
        /// <returns></returns>
        public void Calcuator(SelectAreaResult areaGroupResult)
        {
            // With a Count of zero no pairs are compared and every group is left as it is.
            if(areaGroupResult.Count == 0) { return; }

            for(int index = 0; index < areaGroupResult.Groups.Count; index++)
            {
                AreaGroupResult group = areaGroupResult.Groups[index];

                //按出库单分配库存后的库位，用作判断SKU在库位存几份用。
                var changedOrgAreaIds = new System.Collections.Generic.HashSet<string>();

                // Only the first Count ids of AreaIds take part, and each pair (i, m) with i < m
                // is visited once.
                for(int i = 0; i < areaGroupResult.Count; i++)
                {
                    string areaId1 = group.AreaIds[i];
                    // Area ids are looked up in AreaInfos, and RemoveSkuIds can replace an area with
                    // a copy or remove an emptied area from it, so each lookup reads the current entry.
                    for (int m = i + 1; m < areaGroupResult.Count; m++)
                    {
                        AreaAllocateInfo area1;
                        // Once area1 has been removed as empty it has nothing left to share, so
                        // its remaining pairs are skipped.
                        if (!group.AreaInfos.TryGetValue(areaId1, out area1)) { break; }
                        //寻找最早日期
                        string areaId2 = group.AreaIds[m];
                        AreaAllocateInfo area2;
                        if (!group.AreaInfos.TryGetValue(areaId2, out area2)) { continue; }
                        var sameSkuIds = area1.SkuIds.Intersect(area2.SkuIds).ToList();
                        if (sameSkuIds.Count > 0)
                        {
                            RemoveSkuIds(areaId1, areaId2, group.AreaInfos, sameSkuIds, changedOrgAreaIds);
                        }
                    }
                }
            }
        }

        //计算某个库存只出现在一个库位中数据
        private void RemoveSkuIds(string areaId1, string areaId2, Dictionary<string, AreaAllocateInfo> areaInfos, List<string> removeSkuIds, HashSet<string> changedOrgAreaIds)
        {
            //去除较大批次的SKU
            foreach (var skuId in removeSkuIds)
            {
                // Every shared id is expected in the SkuInfos of both areas; First throws if it is
                // missing from either one.
                var skuInfo1 = areaInfos[areaId1].SkuInfos.First(n => n.SkuId == skuId);
                var skuInfo2 = areaInfos[areaId2].SkuInfos.First(n => n.SkuId == skuId);
                // Ties favour areaId1: when both minimum dates are equal, the SKU is dropped from
                // areaId2. Otherwise the area with the later minimum loses it.
                var removeAreaId = skuInfo1.MinProductDate <= skuInfo2.MinProductDate ? areaId2 : areaId1;

                //组合库位信息变化过的数据，重新建立
                SetChangeAreaInfo(removeAreaId, areaInfos, changedOrgAreaIds);

                //去除较晚SKU
                areaInfos[removeAreaId].SkuIds.Remove(skuId);
                var removeSkuInfo = areaInfos[removeAreaId].SkuInfos.First(n => n.SkuId == skuId);
                areaInfos[removeAreaId].SkuInfos.Remove(removeSkuInfo);

                //库位上没有一个SKU，则删除库位
                if (areaInfos[removeAreaId].SkuIds.Count == 0)
                {                    
                    // The emptied area disappears from the group's AreaInfos, and the break and
                    // continue in Calcuator react to exactly that.
                    areaInfos.Remove(removeAreaId);
                }
            }
        }

        private void SetChangeAreaInfo(string areaId, Dictionary<string, AreaAllocateInfo> areaInfos, HashSet<string> changedOrgAreaIds)
        {
            // changedOrgAreaIds is created once per group in Calcuator, so each area is copied at
            // most once per group. From the second call on, Add returns false and the already
            // copied entry is edited directly.
            if (changedOrgAreaIds.Add(areaId))
            {
                var info = areaInfos[areaId];
                areaInfos[areaId] = new AreaAllocateInfo
                {
                    SkuIds = new HashSet<string>(info.SkuIds),
                    AreaId = areaId,
                    SkuInfos = info.SkuInfos.Select(n => new AreaSkuAllocateInfo { SkuId = n.SkuId, MinProductDate = n.MinProductDate, ProductDates = new System.Collections.Generic.List<System.DateTime>(n.ProductDates) }).ToList()
                };
            }
        }
    }
}

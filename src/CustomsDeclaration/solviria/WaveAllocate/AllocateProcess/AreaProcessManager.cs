/*
 * Collects, one SKU at a time, the areas where that SKU's wave order lines could be allocated. It
 * then chooses an area combination and keeps only the allocations inside it. The caller calls Init
 * for each SKU, then AddAreaAlloate for each area that yielded allocations. Init marks the SKU
 * unallocated, and the first non-empty AddAreaAlloate clears that mark. Across SKUs the manager
 * builds one AreaAllocateInfo per area plus the allocation results per area. DecideSelectArea
 * prunes the stored results in place, so GetProcessResult reflects the chosen areas only when
 * called after it.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.BuiltInSetting;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.DecideSelectAreaProcess;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Outbound.Wave;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess
{
    /// <summary>
    /// 区域分配过程管理
    /// </summary>
    public class AreaProcessManager
    {
        /// <summary>
        /// 选区
        /// </summary>
        DecideSelectAreaProcess.DecideSelectAreaProcess decideSelectAreaProcess;

        /// <summary>
        /// 分配过程库区信息
        /// </summary>
        List<AreaAllocateInfo> areaAllocateInfos;

        /// <summary>
        /// k-库区id；v-波次订单分配拣货信息
        /// </summary>
        Dictionary<string, List<AllocateProcessResult>> areaAllocateResults;

        /// <summary>
        /// 未完成分配商品
        /// </summary>
        HashSet<string> unallocatedSkuIds;

        /// <summary>
        /// 商品id
        /// </summary>
        string skuId;

        /// <summary>
        /// 当前商品是否在库区内分配过
        /// </summary>
        bool hasAreaAllocated;

        public AreaProcessManager(DecideSelectAreaProcess.DecideSelectAreaProcess decideSelectAreaProcess)
        {
            this.decideSelectAreaProcess = decideSelectAreaProcess;
            // Tracks SKUs that got no area allocation across every Init call on this instance. In
            // contrast, hasAreaAllocated is reset for each SKU.
            unallocatedSkuIds = new HashSet<string>();
            areaAllocateInfos = new List<AreaAllocateInfo>();
            areaAllocateResults = new Dictionary<string, List<AllocateProcessResult>>();
        }

        #region 库区分配过程内部处理
        /// <summary>
        /// 初始化库区分配过程
        /// </summary>
        public void Init(string skuId)
        {
            this.skuId = skuId;
            // The SKU is added here and removed on its first allocation. As a result, it stays
            // listed only if no area returned any allocation for it.
            unallocatedSkuIds.Add(skuId);
            Reset();
        }

        /// <summary>
        /// 重置参数
        /// </summary>
        private void Reset()
        {
            hasAreaAllocated = false;
        }

        /// <summary>
        /// 添加库存分配进度信息
        /// </summary>
        /// <param name="areaId"></param>
        /// <param name="allocateData"></param>
        /// <param name="areaMinProduceDate"></param>
        /// <param name="allProductDates"></param>
        public void AddAreaAlloate(string areaId, Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> allocateData
            , DateTime areaMinProduceDate, List<DateTime> allProductDates)
        {
            // An empty result leaves the SKU marked unallocated and records no area info.
            if (allocateData.IsEmpty())
            {
                return;
            }

            //设置是否未完成分配的商品  
            SetUnallocatedSkuId();
            //设置库区库存信息
            SetAreaAllocateInfo(areaAllocateInfos, areaId, skuId, areaMinProduceDate, allProductDates);
            //设置库区分配数据
            SetAreaAllocateResults(areaAllocateResults, areaId, allocateData);
        }

        /// <summary>
        /// 设置是否未完成分配的商品  
        /// </summary>
        private void SetUnallocatedSkuId()
        {
            // The flag makes sure the unallocated mark is cleared once per SKU, even when several
            // areas allocate it.
            if (!hasAreaAllocated)
            {
                unallocatedSkuIds.Remove(skuId);
            }

            hasAreaAllocated = true;
        }

        /// <summary>
        /// 设置库区库存信息
        /// </summary>
        /// <param name="areaAllocateInfos"></param>
        /// <param name="areaId"></param>
        /// <param name="skuId"></param>
        /// <param name="productDate"></param>
        /// <param name="allProductDates"></param>
        private void SetAreaAllocateInfo(List<AreaAllocateInfo> areaAllocateInfos, string areaId, string skuId
            , DateTime productDate, List<DateTime> allProductDates)
        {
            DateTime minProductDate = productDate;
            //设置库存信息
            AreaAllocateInfo areaAllocateInfo = areaAllocateInfos.FirstOrDefault(n => n.AreaId == areaId);
            // Area infos are looked up by id before a new one is added, so each area appears once
            // in the list however many SKUs it serves.
            if (areaAllocateInfo == null)
            {
                areaAllocateInfo = new AreaAllocateInfo()
                {
                    AreaId = areaId,
                    SkuIds = new HashSet<string>(),
                    SkuInfos = new List<AreaSkuAllocateInfo>(),
                };
                areaAllocateInfos.Add(areaAllocateInfo);
            }
            // SkuIds is a set, so repeated calls for the same SKU and area leave one id. SkuInfos,
            // however, gains an entry per call. The date list is stored as passed.
            areaAllocateInfo.SkuIds.Add(skuId);
            areaAllocateInfo.SkuInfos.Add(new AreaSkuAllocateInfo()
            {
                SkuId = skuId,
                MinProductDate = minProductDate,
                ProductDates = allProductDates
            });
        }

        /// <summary>
        /// 设置库区分配数据
        /// </summary>
        /// <param name="areaAllocateResults"></param>
        /// <param name="areaId"></param>
        /// <param name="allocatedDatas"></param>
        private void SetAreaAllocateResults(Dictionary<string, List<AllocateProcessResult>> areaAllocateResults, string areaId
            , Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> allocatedDatas)
        {
            foreach (var allocateData in allocatedDatas)
            {
                // Results are keyed only by area. The order-line keys of allocatedDatas are
                // dropped and each value is appended.
                if (!areaAllocateResults.ContainsKey(areaId))
                {
                    areaAllocateResults.Add(areaId, new List<AllocateProcessResult>());
                }
                areaAllocateResults[areaId].Add(allocateData.Value);
            }
        }
        #endregion

        #region 选库区过程，不考虑订单，从每个商品的最佳出货库区来统计库区商品最佳搭配
        /// <summary>
        /// 决定选择的库区
        /// </summary>
        /// <param name="priorityAreaIds"></param>
        /// <returns></returns>
        public AreaGroupResult DecideSelectArea(List<string> priorityAreaIds = null)
        {
            // A null priority list becomes empty. Because the second argument is a List<string>,
            // this calls the priority overload of SelectArea rather than the one that appends
            // areas.
            var areaResult = decideSelectAreaProcess.SelectArea(areaAllocateInfos, priorityAreaIds ?? new List<string>());
            FliterAllocateResults(areaResult);
            return areaResult;
        }

        /// <summary>
        /// 过滤分配数据
        /// </summary>
        /// <param name="areaGroupResult"></param>
        private void FliterAllocateResults(AreaGroupResult areaGroupResult)
        {
            // Areas outside the chosen group lose all their results. Inside the group, results
            // whose order line SKU is not in that area's SkuIds are removed.
            foreach (var id in areaAllocateResults.Keys)
            {
                if (!areaGroupResult.AreaIds.Contains(id))
                {
                    areaAllocateResults.Remove(id);
                    continue;
                }

                // A chosen area with no entry in AreaInfos keeps all its results.
                if (!areaGroupResult.AreaInfos.ContainsKey(id))
                {
                    continue;
                }

                var removeAllocateDatas = new HashSet<AllocateProcessResult>();
                HashSet<string> skuIds = areaGroupResult.AreaInfos[id].SkuIds;
                foreach (var m in areaAllocateResults[id])
                {
                    if (!skuIds.Contains(m.WaveOrderDistributeInfo.SKU_ID))
                    {
                        removeAllocateDatas.Add(m);
                    }
                }

                if (removeAllocateDatas.Count > 0)
                {
                    areaAllocateResults[id].RemoveAll(n =>
                    {
                        return removeAllocateDatas.Contains(n);
                    });
                }
            }
        }

        /// <summary>
        ///一个区域内的库存总数量(统计有多少商品在库区能分配出去)
        /// </summary>
        /// <returns></returns>
        public int GetOneAreaCount()
        {
            // Counts the distinct areas that received any allocation, not SKUs or stock
            // quantities.
            return areaAllocateInfos.Count;
        }

        /// <summary>
        /// 获取未分完的商品
        /// </summary>
        /// <returns></returns>
        public List<string> GetUnallocatedSkuIds()
        {
            // Returns a new list, so changing it does not affect the tracked set.
            return unallocatedSkuIds.ToList();
        }

        /// <summary>
        /// 库区id分配商品数量
        /// </summary>
        /// <returns></returns>
        public List<AllocateProcessResult> GetProcessResult()
        {
            // Flattens all areas' results. After DecideSelectArea, only the surviving areas
            // contribute.
            return areaAllocateResults.SelectMany(n => n.Value).ToList();
        }
        #endregion
    }
}

/*
 * Adds a reallocation pass over the per-SKU area stock, distribution lines and processor factory
 * that a derived Allocate stores through the three setters. For each stored SKU, Reallocate
 * compares the areas the SKU could use within the given area ids with the distinct areas its
 * existing results used, read from UDF.UDF1. It recomputes the allocation when more areas are open
 * to it. Quantities are snapshotted before each trial and Recovery is called after it. A SKU's old
 * results are swapped out only when the new calculation allocates every line.
 */
using Quantum.Framework;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Processor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.DecideSelectAreaProcess;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.PreAllocateProcessor
{
    public abstract class PreAllocateProcessorAndReallocateBase : PreAllocateProcessorBase, IPreReallocateProcessor
    {
        private Dictionary<string, AreaInvData> skuAreaInvDatas;
        private Dictionary<string, List<WaveOrderDistributeInfo>> skuProcessDatas;
        private AllocateProcessorFactory allocateProcessorFactory;

        protected PreAllocateProcessorAndReallocateBase(IWmsWorkContext unity, AreaProcessManager manager, CacheLocationData locationData, CacheOwnerInfo ownerInfo, CacheShippingOrderRelatedData orderRelatedData,AreaInvDataProcessor areaInvGenerateData) : base(unity, manager, locationData, ownerInfo, orderRelatedData,areaInvGenerateData)
        {
        }

        protected void SetSkuAreaInvDatas(Dictionary<string, AreaInvData> skuAreaInvDatas)
        {
            this.skuAreaInvDatas = skuAreaInvDatas;
        }

        protected void SetSkuProcessDatas(Dictionary<string, List<WaveOrderDistributeInfo>> skuProcessDatas)
        {
            this.skuProcessDatas = skuProcessDatas;
        }

        protected void SetAllocateProcessorFactory(AllocateProcessorFactory allocateProcessorFactory)
        {
            this.allocateProcessorFactory = allocateProcessorFactory;
        }

        public List<AllocateProcessResult> Reallocate(List<string> areaIds, List<AllocateProcessResult> results)
        {
            // An empty result list is returned as is, without touching the stored data.
            if (results.IsEmpty())
            {
                return results;
            }

            var dataSnapshotService = new DataSnapshotService();

            var skuIds = skuAreaInvDatas.Keys.ToList();
            // Maps each SKU to the distinct UDF1 values of its result lines. These values are then
            // compared against area ids.
            var allocatedSkuAreaIds = results.GroupBy(n => n.WaveOrderDistributeInfo.SKU_ID).ToDictionary(n => n.Key, n => n.SelectMany(m => m.Results).Select(m => m.UDF.UDF1).Distinct().ToList());

            var reallocateResults = new Dictionary<string, List<AllocateProcessResult>>();
            foreach (var item in skuIds)
            {
                var reallocateSkuAreaIds = GetReallocateSkuAreaIds(item, areaIds);

                // A SKU with no allocation results counts as using no areas.
                List<string> allocatedAreaIds;
                // A SKU with no results maps to an empty list, so any usable area triggers a
                // refresh.
                if (!allocatedSkuAreaIds.TryGetValue(item, out allocatedAreaIds))
                {
                    allocatedAreaIds = new List<string>();
                }
                // Example: the SKU can use areas A and B within areaIds but used only A before, so
                // 2 > 1 and the SKU is recomputed.
                if (IsNeedRefresh(reallocateSkuAreaIds, allocatedAreaIds))
                {
                    var processInfos = this.skuProcessDatas[item];
                    var areaInvDatas = skuAreaInvDatas[item].AreaData;
                    // Each id comes from the SKU's own AreaIds, which the indexer relies on to
                    // find a matching AreaData entry.
                    var productDataInvs = reallocateSkuAreaIds.Select(n => areaInvDatas[n]).ToList();
                    var invs = productDataInvs.SelectMany(n => n.ProductDataInvs).SelectMany(n => n.Value);

                    // Captures WAIT_DISTRIBUTE_QTY of the lines, clears earlier AVAILABLE_QTY
                    // snapshots, then captures AVAILABLE_QTY of the stock in the selected areas.
                    dataSnapshotService.Snapshot(processInfos, "WAIT_DISTRIBUTE_QTY");
                    dataSnapshotService.Reset("AVAILABLE_QTY");
                    dataSnapshotService.Snapshot(invs, "AVAILABLE_QTY");

                    var productDateInvData = areaInvGenerateData.MergeInvData(productDataInvs);
                    var results1 = allocateProcessorFactory.CreateProcessor(item).CalcAllocateDatas(item, productDateInvData, processInfos);
                    // A partial result is discarded, and the SKU keeps its original results.
                    if (IsAllocateAll(processInfos))
                    {
                        reallocateResults.Add(item, results1.Values.ToList());
                    }
                    // Called whether or not the new result was kept, before moving to the next
                    // SKU.
                    dataSnapshotService.Recovery();
                }
            }

            if (reallocateResults.Count > 0)
            {
                // Mutates the caller's list: every old line of a reallocated SKU is removed, the
                // new lines are appended, and the same list instance is returned.
                results.RemoveAll(n => reallocateResults.ContainsKey(n.WaveOrderDistributeInfo.SKU_ID));
                results.AddRange(reallocateResults.SelectMany(n => n.Value));
            }
            return results;
        }

        private List<string> GetReallocateSkuAreaIds(string skuId, List<string> areaIds)
        {
            // Intersect keeps the order of the SKU's own AreaIds and drops duplicates.
            return this.skuAreaInvDatas[skuId].AreaIds.Intersect(areaIds).ToList();
        }

        private bool IsNeedRefresh(List<string> areaIds, List<string> allocatedAreaIds)
        {
            // Only the counts are compared, not which areas were used.
            return areaIds.Count > allocatedAreaIds.Count;
        }
    }
}

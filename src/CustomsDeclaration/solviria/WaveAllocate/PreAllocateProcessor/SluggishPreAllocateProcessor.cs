/*
 * Pre-allocates stock for one lot group of order lines, first within single areas and then across
 * areas for SKUs that remain. Allocate loads inventory for the group's SKUs using a LOT_ATTR04
 * filter. It then walks the pending order lines in SKU batches, and for each SKU it validates
 * inventory and areas, distributes quantities and runs area allocation with a processor from
 * AllocateProcessorFactory. The area manager then picks areas, using PriorityAreaIds if
 * SetPriorityAreaIds was called first. Leftover SKUs get a cross-area attempt, and the remaining
 * SKUs, the processor factory, the per-SKU area data and the order lines are handed back to the
 * base class.
 */
using Panda.Store.Helpers.Extensions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.Log.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.LotAttribute;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Processor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Processor.Default;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.DecideSelectAreaProcess;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Outbound.Wave;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.PreAllocateProcessor
{
    public class SluggishPreAllocateProcessor : PreAllocateProcessorAndReallocateBase
    {
        /// <summary>
        /// Stays null unless SetPriorityAreaIds runs before Allocate, and is passed unchanged to
        /// manager.DecideSelectArea.
        /// </summary>
        private List<string> PriorityAreaIds { get; set; }

        public SluggishPreAllocateProcessor(Quantum.Framework.IWmsWorkContext unity, AreaProcessManager manager, CacheLocationData locationData, CacheOwnerInfo ownerInfo, CacheShippingOrderRelatedData orderRelatedData, AreaInvDataProcessor areaInvGenerateData)
            : base(unity, manager, locationData, ownerInfo, orderRelatedData, areaInvGenerateData)
        {
        }

        /// <summary>
        /// Inventory is tracked by location and LOT_ATTR04.
        /// </summary>
        protected override List<string> TrackingInvFields { get => new List<string>() { "LOC", "LOT_ATTR04" }; }

        public void SetPriorityAreaIds(List<string> areaIds)
        {
            PriorityAreaIds = areaIds;
        }

        public override List<AllocateProcessResult> Allocate(List<GroupLotVOrderDetailList> groups)
        {
            // Empty input returns an empty result without querying inventory or configuring the
            // processor factory.
            if (groups.Count == 0)
            {
                return new List<AllocateProcessResult>();
            }
            // Only a single lot group is accepted, and more than one throws ArgumentException.
            if (groups.Count > 1)
            {
                throw new ArgumentException("呆滞预分配存在多个批次");
            }
            var group = groups.First();
            var skuIds = group.Items.Select(n => n.SKU_ID).Distinct().ToList();
            var invProvider = GetAllocationInvProvide(GenerateInvLotCondition(groups));
            AddSkuInvs(invProvider.GetInvs(skuIds));
            // Keeps only lines still short of their order, so a line with 10 ordered and 10
            // distributed is dropped. The rest are grouped by SKU and handed out
            // BatchProcessSkuIdCount SKUs at a time.
            var process = new BatchProcess<IGrouping<string, WaveOrderDistributeInfo>>(GenerateWaveDistributeInfos(group.Items).Where(n => n.ORDER_QTY > n.DISTRIBUTED_QTY).GroupBy(n => n.SKU_ID).ToList(), BatchProcessSkuIdCount);
            Dictionary<string, AreaInvData> skuAreaInvDatas = new Dictionary<string, AreaInvData>();
            Dictionary<string, List<WaveOrderDistributeInfo>> skuProcessDatas = new Dictionary<string, List<WaveOrderDistributeInfo>>();
            AllocateProcessorFactory.SetOwner(Owner);
            AllocateProcessorFactory.SetOptions(false);
            // One snapshot is shared by every per-area and cross-area allocation call in this run.
            DataSnapshotService dataSnapshot = new DataSnapshotService();
            while (!process.IsProcessEnd)
            {
                var infos = process.GetProcessData().ToDictionary(n => n.Key, n => n.ToList());
                foreach (var skuId in infos.Keys.ToList())
                {
                    var orderDetails = infos[skuId];
                    var invs = GetInvs(group, skuId);
                    // The shipping order ids come from every SKU in the current batch, not only
                    // this one.
                    CheckSkuInvExist(infos.Values.SelectMany(s => s.SelectMany(s1 => s1.ORDER_ASSIGN_INFO_LIST.Select(s2 => s2.SHIPPING_ORDER_ID))).ToList(), skuId, invs);
                    CheckHasArea(invs);
                    DistributeByOrderQty(orderDetails);

                    var skuAreaInvData = areaInvGenerateData.GenerateAreaInvData(skuId, setting.MaxAreaProductDateLimit, invs);
                    var skuProcessor = AllocateProcessorFactory.CreateProcessor(skuId);
                    AreaAllocate(skuProcessor, dataSnapshot, skuId, orderDetails, skuAreaInvData);
                    // GroupBy yields each SKU once, so these Add calls do not hit duplicate keys.
                    skuAreaInvDatas.Add(skuId, skuAreaInvData);
                    skuProcessDatas.Add(skuId, orderDetails);
                }
            }
            // Checks the count of SKUs that manager reports as fitting in one area.
            CheckAreaCount(manager.GetOneAreaCount());
            var areaGroupResults = manager.DecideSelectArea(PriorityAreaIds);
            var areaResults = manager.GetProcessResult();
            var unAllocatedSkuIds = manager.GetUnallocatedSkuIds();
            // The loop iterates a copy because unAllocatedSkuIds is modified inside it.
            var unAllocateds = new List<string>(unAllocatedSkuIds);
            foreach (var unAllocated in unAllocateds)
            {
                // Cross-area retry needs area data from the first pass with at least one area, so
                // SKUs without it stay unallocated.
                if (skuAreaInvDatas.ContainsKey(unAllocated) && skuAreaInvDatas[unAllocated].AreaIds.Count >= 1)
                {
                    var skuAreaInvData = skuAreaInvDatas[unAllocated];
                    var orderDetails = skuProcessDatas[unAllocated];
                    var skuProcessor = AllocateProcessorFactory.CreateProcessor(unAllocated);
                    var crossProcessResults = CrossAreaAllocate(skuProcessor, dataSnapshot, areaGroupResults.AreaIds, unAllocated, skuAreaInvData, orderDetails);
                    // A SKU leaves the unallocated list only if cross-area allocation produced
                    // results, which are appended to the area results.
                    if (!crossProcessResults.IsEmpty())
                    {
                        unAllocatedSkuIds.Remove(unAllocated);
                        areaResults.AddRange(crossProcessResults);
                    }
                }
            }
            // These values are kept on the base class after Allocate returns.
            UnAllocatedSkuIds = unAllocatedSkuIds;
            SetAllocateProcessorFactory(AllocateProcessorFactory);
            SetSkuAreaInvDatas(skuAreaInvDatas);
            SetSkuProcessDatas(skuProcessDatas);
            return areaResults;
        }

        /// <summary>
        /// Builds a single StringIn condition on the distinct LOT_ATTR04 values of all groups, in
        /// its own OR group.
        /// </summary>
        private QueryModel GenerateInvLotCondition(List<GroupLotVOrderDetailList> groups)
        {
            return new QueryModel()
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem() { Field = nameof(vinventory.LOT_ATTR04), Method=QueryMethod.StringIn, Value=groups.Select(n=>n.Lot.LOT_ATTR04).Distinct().ToArray(), OrGroup= nameof(vinventory.LOT_ATTR04)},
                }
            };
        }

        /// <summary>
        /// Starts from the base lot conditions and drops every condition except the LOT_ATTR04 one.
        /// </summary>
        protected override QueryModel BuildGroupLotConditions(LotAttributeDTO groupLot)
        {
            var lotConditions = base.BuildGroupLotConditions(groupLot);
            lotConditions.Items.RemoveAll(n => n.Field != nameof(vinventory.LOT_ATTR04));
            return lotConditions;
        }
    }
}

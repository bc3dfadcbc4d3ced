/*
 * Pre-allocates a single lot group of wave order lines. It loads candidate stock filtered by
 * production date and LOT_ATTR04, checks it per SKU, and stages per-area allocations with the area
 * manager. SKUs with open quantity are processed in batches. Once all batches are done, the
 * manager picks the area group, and SKUs still unallocated get a cross-area pass limited to that
 * group. Each SKU's area stock, distribution lines and the processor factory are then handed to
 * the base class through its setters, so Allocate must run before Reallocate.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.DecideSelectAreaProcess;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.PreAllocateProcessor
{
    public class NormalPreAllocateProcessor : PreAllocateProcessorAndReallocateBase
    {
        public NormalPreAllocateProcessor(
            IWmsWorkContext unity,
            AreaProcessManager manager,
            CacheLocationData locationData,
            CacheOwnerInfo ownerInfo,
            CacheShippingOrderRelatedData orderRelatedData, AreaInvDataProcessor areaInvGenerateData) : base(unity, manager, locationData, ownerInfo, orderRelatedData, areaInvGenerateData)
        {

        }

        public AreaGroupResult AreaGroupResult { get; private set; }

        protected override List<string> TrackingInvFields { get { return new List<string> { "LOC", "PRODUCE_DATE" }; } }

        public override List<AllocateProcessResult> Allocate(List<GroupLotVOrderDetailList> groups)
        {
            // Empty input returns at once, so AreaGroupResult, UnAllocatedSkuIds and the
            // base-class data are never set on this path.
            if (groups.Count == 0)
            {
                return new List<AllocateProcessResult>();
            }

            // Only one lot group per call is accepted; two or more throw ArgumentException.
            if (groups.Count > 1)
            {
                throw new ArgumentException("Normal预分配存在多个批次");
            }
            var group = groups.First();
            var skuIds = group.Items.Select(n => n.SKU_ID).Distinct().ToList();
            // Takes the largest valid-days value over every order line's shipping order and
            // converts it into the earliest production date that stock may have. With a single
            // group, the outer Max just returns that group's value.
            var producePrompDate = setting.ToEarliestProductDate(groups.Max(n => n.Items.Max(m => setting.GetProductDateValidDays(m.SHIPPING_ORDER_ID))));

            var allocateInvProvide = GetAllocationInvProvide(GenerateInvLotCondition(groups, producePrompDate));

            var salePromptionSkuIds = GetSalePromptionSkuIds(skuIds);

            // Promoted SKUs skip the earliest production-date bound. Non-promoted stock is loaded
            // first with the date window, then the condition is rebuilt without it for promoted
            // SKUs only.
            if (salePromptionSkuIds.Count > 0)
            {
                var otherskuIds = skuIds.Where(n => !salePromptionSkuIds.Contains(n)).ToList();
                AddSkuInvs(allocateInvProvide.GetInvs(otherskuIds)); //先加载保质期内的非促销商品库存
                allocateInvProvide = GetAllocationInvProvide(GenerateInvLotCondition(groups));//重新构建去掉日期后的条件，加载促销商品
                AddSkuInvs(allocateInvProvide.GetInvs(salePromptionSkuIds));
            }
            else
            {
                AddSkuInvs(allocateInvProvide.GetInvs(skuIds));
            }

            // Lines with ORDER_QTY 10 and DISTRIBUTED_QTY 10 are dropped; only lines with open
            // quantity are grouped by SKU and fed in batches of BatchProcessSkuIdCount SKUs.
            var batchProcess = new BatchProcess<IGrouping<string, WaveOrderDistributeInfo>>(GenerateWaveDistributeInfos(group.Items).Where(n => n.ORDER_QTY > n.DISTRIBUTED_QTY).GroupBy(n => n.SKU_ID).ToList(), BatchProcessSkuIdCount);
            var skuAreaInvDatas = new Dictionary<string, AreaInvData>();
            var skuProcessDatas = new Dictionary<string, List<WaveOrderDistributeInfo>>();
            // The factory gets its owner and options before any CreateProcessor call in the loops
            // below.
            AllocateProcessorFactory.SetOwner(Owner);
            AllocateProcessorFactory.SetOptions(true);

            // One snapshot service is shared by the per-area allocation and the later cross-area
            // pass.
            var dataSnapshotService = new DataSnapshotService();
            while (!batchProcess.IsProcessEnd)
            {
                var infos = batchProcess.GetProcessData().ToDictionary(n => n.Key, n => n.ToList());
                foreach (var skuId in infos.Keys.ToList())
                {
                    var data = infos[skuId];

                    var allInvs = GetInvs(group, skuId);
                    // The shipping-order ids passed here come from every SKU in the current batch,
                    // not just skuId.
                    CheckSkuInvExist(infos.Values.SelectMany(n => n.SelectMany(n1 => n1.ORDER_ASSIGN_INFO_LIST.Select(n2 => n2.SHIPPING_ORDER_ID))).ToList(), skuId, allInvs);
                    CheckProductDateEmpty(group.Lot, allInvs);
                    CheckProductDateDayFormat(group.Lot, allInvs);
                    CheckHasArea(allInvs);
                    DistributeByOrderQty(data);
                    // The area production-date limit is looked up by SKU_OWNER_ID, or by OWNER_ID
                    // when that is null.
                    var areaInvDatas = this.areaInvGenerateData.GenerateAreaInvData(skuId, setting.GetAreaProductDateLimit(this.Owner.SKU_OWNER_ID ?? this.Owner.OWNER_ID, skuId), allInvs);
                    var processor = this.AllocateProcessorFactory.CreateProcessor(skuId);
                    AreaAllocate(processor, dataSnapshotService, skuId, data, areaInvDatas);

                    // Dictionary.Add throws on a duplicate key, but GroupBy gives each SKU once,
                    // so each SKU is stored once.
                    skuAreaInvDatas.Add(skuId, areaInvDatas);
                    skuProcessDatas.Add(skuId, data);
                }
            }
            // Runs only after every batch has staged its per-area results with the manager.
            CheckAreaCount(manager.GetOneAreaCount());
            this.AreaGroupResult = manager.DecideSelectArea(null);

            var daPrehalfcase = manager.GetProcessResult();
            var unallocatedSkuIds = manager.GetUnallocatedSkuIds();

            // Loops over a copy because unallocatedSkuIds is modified inside the loop, and
            // enumerating it directly would throw after a Remove.
            foreach (var skuId in new List<string>(unallocatedSkuIds))
            {
                // Skips SKUs that never reached the per-SKU loop and SKUs whose stock has no area.
                if (skuAreaInvDatas.ContainsKey(skuId) && skuAreaInvDatas[skuId].AreaIds.Count >= 1)
                {
                    var areaInvDatas = skuAreaInvDatas[skuId];
                    var data = skuProcessDatas[skuId];
                    var processor = this.AllocateProcessorFactory.CreateProcessor(skuId);
                    // Cross-area allocation is limited to the areas in the group the manager just
                    // chose.
                    var results = CrossAreaAllocate(processor, dataSnapshotService, AreaGroupResult.AreaIds, skuId, areaInvDatas, data);
                    // If a SKU's cross-area pass gives no results, it stays in the unallocated
                    // list.
                    if (!results.IsEmpty())
                    {
                        unallocatedSkuIds.Remove(skuId);
                        daPrehalfcase.AddRange(results); //加上跨区预分配结果
                    }
                }
            }

            UnAllocatedSkuIds = unallocatedSkuIds;

            // Stores what Reallocate needs later; it reads these fields without null checks.
            this.SetAllocateProcessorFactory(this.AllocateProcessorFactory);
            this.SetSkuAreaInvDatas(skuAreaInvDatas);
            this.SetSkuProcessDatas(skuProcessDatas);

            return daPrehalfcase;
        }

        /// <summary>
        /// Stock with a production date later than now is excluded, and with maxProductDate stock
        /// produced before that earliest date too. With no maxProductDate only the first bound applies.
        /// </summary>
        private QueryModel GenerateInvLotCondition(List<GroupLotVOrderDetailList> groups, DateTime? maxProductDate = null)
        {
            // The first bound always applies: stock with a production date after the current time
            // is excluded.
            var invLotAttrCondition = new QueryModel();

            invLotAttrCondition.Items.Add(new ConditionItem
            {
                Field = "PRODUCE_DATE",
                Method = QueryMethod.LessThanEqual,
                Value = DateTime.Now
            });

            if (maxProductDate.HasValue)
            {
                invLotAttrCondition.Items.Add(new ConditionItem
                {
                    Field = "PRODUCE_DATE",
                    Method = QueryMethod.GreaterThanOrEqual,
                    Value = maxProductDate.Value
                });
            }

            invLotAttrCondition.Items.AddRange(BuildLotAttr04EmptyConditions());

            return invLotAttrCondition;
        }

        /// <summary>
        /// Adds two Equal conditions on LOT_ATTR04, one against an empty string and one with no
        /// Value set. Each has its own OrGroup key under the LOT_ATTR04 prefix, and the query model
        /// decides how those groups combine.
        /// </summary>
        protected List<ConditionItem> BuildLotAttr04EmptyConditions()
        {
            return new List<ConditionItem>{
                new ConditionItem
                {
                    Field = "LOT_ATTR04",
                    Method = QueryMethod.Equal,
                    Value = string.Empty,
                    OrGroup="LOT_ATTR04,1"
                },
                new ConditionItem
                {
                    Field = "LOT_ATTR04",
                    Method = QueryMethod.Equal,
                    OrGroup="LOT_ATTR04,2"
                }
            };
        }

        /// <summary>
        /// Uses the base lot conditions for the group and adds the same LOT_ATTR04 conditions, so
        /// both stock queries share that filter.
        /// </summary>
        protected override QueryModel BuildGroupLotConditions(LotAttributeDTO groupLot)
        {
            var conditions = base.BuildGroupLotConditions(groupLot);

            conditions.Items.AddRange(BuildLotAttr04EmptyConditions());

            return conditions;
        }
    }
}

/*
 * Runs preallocation for a wave made only of transfer orders, whose lots set LOT_ATTR02 and
 * LOT_ATTR03 and leave LOT_ATTR04 empty. Allocate validates the groups first, then loads inventory
 * for every SKU with the lot query from GenerateInvLotCondition. Sale-promotion SKUs are loaded
 * without the production-date lower bound. Each group's undistributed order lines are then
 * processed in SKU batches: inventory checks, distribution by order quantity, then AreaAllocate.
 * Results build up in the shared manager, whose area count and unallocated SKUs are checked before
 * its result is returned.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Processor;
using SCM.WMS7.Service.Outbound.Wave;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.PreAllocateProcessor
{
    /// <summary>
    /// 调拨预分配
    /// </summary>
    public class TransferPreAllocateProcessor : PreAllocateProcessorBase
    {
        public TransferPreAllocateProcessor(
            Quantum.Framework.IWmsWorkContext unity,
            AreaProcessManager manager,
            CacheLocationData locationData,
            Common.CacheOwnerInfo ownerInfo,
            CacheShippingOrderRelatedData orderRelatedData,
            AreaInvDataProcessor areaInvGenerateData)
            : base(unity, manager, locationData, ownerInfo, orderRelatedData, areaInvGenerateData)
        {
        }

        /// <summary>
        /// Adds LOT_ATTR02 and LOT_ATTR03, the two attributes every transfer lot must carry, to
        /// location and production date.
        /// </summary>
        protected override List<string> TrackingInvFields
        {
            get
            {
                return new List<string>()
                {
                    "LOC","PRODUCE_DATE","LOT_ATTR02","LOT_ATTR03"
                };
            }
        }

        public override List<AllocateProcessResult> Allocate(List<DTO.Api.GroupLotVOrderDetailList> groups)
        {
            // Runs before any inventory is loaded: one non-transfer lot, or one lot with
            // LOT_ATTR04 set, stops the whole call.
            CheckAllTransferOrder(groups);
            var skuIds = groups.SelectMany(n => n.Items).Select(n => n.SKU_ID).Distinct().ToList();
            // The largest valid-days value over all items' shipping orders becomes one date, used
            // as the inclusive lower bound on PRODUCE_DATE in the first inventory query.
            var minProductDate = setting.ToEarliestProductDate(groups.Max(n => n.Items.Max(m => setting.GetProductDateValidDays(m.SHIPPING_ORDER_ID))));
            //生成商品批次的库存
            var skuInvProvide = GetAllocationInvProvide(GenerateInvLotCondition(groups, minProductDate));
            var salePromptionSkuIds = GetSalePromptionSkuIds(skuIds);
            // Sale-promotion SKUs are added after the others, from a second query built without
            // that date bound; otherwise one query serves every SKU.
            if (salePromptionSkuIds.Count > 0)
            {
                var firstSkuIds = skuIds.Where(n => !salePromptionSkuIds.Contains(n)).ToList();
                //首先添加非临期品商品
                AddSkuInvs(skuInvProvide.GetInvs(firstSkuIds));
                skuInvProvide = GetAllocationInvProvide(GenerateInvLotCondition(groups));
                AddSkuInvs(skuInvProvide.GetInvs(salePromptionSkuIds));
            }
            else
            {
                AddSkuInvs(skuInvProvide.GetInvs(skuIds));
            }

            // Owner and options are set once here, because CreateProcessor is called for each SKU
            // inside the loop.
            AllocateProcessorFactory.SetOwner(Owner);
            AllocateProcessorFactory.SetOptions(false);
            // Only order lines with quantity still undistributed are batched, grouped by SKU,
            // BatchProcessSkuIdCount SKUs per batch.
            foreach (var group in groups)
            {
                //先把订单按照可用量分配
                var distributeInfos = new Common.BatchProcess<IGrouping<string, WaveOrderDistributeInfo>>(
                    GenerateWaveDistributeInfos(group.Items).Where(n => n.ORDER_QTY > n.DISTRIBUTED_QTY).GroupBy(n => n.SKU_ID).ToList(),
                    BatchProcessSkuIdCount
                );
                Dictionary<string, AreaInvData> areaInvDatas = new Dictionary<string, AreaInvData>();
                var invHistoryData = new Common.DataSnapshotService();
                Dictionary<string, List<WaveOrderDistributeInfo>> dic = new Dictionary<string, List<WaveOrderDistributeInfo>>();
                while (!distributeInfos.IsProcessEnd)
                {
                    var processData = distributeInfos.GetProcessData().ToDictionary(n => n.Key, n => n.ToList());
                    foreach (var kv in processData.Keys.ToList())
                    {
                        var wODInfos = processData[kv];
                        var invs = GetInvs(group, kv);
                        //分批购物的订单没有库存,订单不能分批购物，也要验证订单整体的库存
                        var sos = processData.Values.SelectMany(n => n.SelectMany(m => m.ORDER_ASSIGN_INFO_LIST.Select(a => a.SHIPPING_ORDER_ID))).ToList();
                        // The order IDs come from every SKU in the current batch, not only kv, so
                        // orders spanning several SKUs are checked as a whole.
                        CheckSkuInvExist(sos, kv, invs);

                        // These checks come before DistributeByOrderQty and AreaAllocate, so a SKU
                        // is distributed only after its inventory has passed them.
                        CheckProductDateEmpty(group.Lot, invs);
                        CheckProductDateDayFormat(group.Lot, invs);
                        CheckHasArea(invs);
                        DistributeByOrderQty(wODInfos);

                        var processor = AllocateProcessorFactory.CreateProcessor(kv);
                        // invHistoryData is shared by every SKU of the group, while the area
                        // inventory is built per SKU with setting.MaxAreaProductDateLimit.
                        var areaInvItem = areaInvGenerateData.GenerateAreaInvData(kv, setting.MaxAreaProductDateLimit, invs);
                        AreaAllocate(processor, invHistoryData, kv, wODInfos, areaInvItem);
                        areaInvDatas.Add(kv, areaInvItem);

                        dic.Add(kv, wODInfos);
                    }
                }
            }
            // Runs once after all groups, on totals gathered in manager across them.
            CheckAreaCount(manager.GetOneAreaCount());
            CheckAllocatedOver(manager.GetUnallocatedSkuIds(), groups);

            return manager.GetProcessResult();
        }

        /// <summary>
        /// 判断是否订单都是调拨订单
        /// </summary>
        /// <param name="groups"></param>
        private void CheckAllTransferOrder(List<DTO.Api.GroupLotVOrderDetailList> groups)
        {
            // A group missing either attribute rejects the whole call, so waves that mix transfer
            // and other orders are not preallocated here.
            var nNotAttrTransfer = groups.Any(n =>
            {
                return
                (string.IsNullOrEmpty(n.Lot.LOT_ATTR02) || string.IsNullOrEmpty(n.Lot.LOT_ATTR03));
            });

            if (nNotAttrTransfer)
            {
                throw new BusinessException(
                    string.Format(
                        "预分配有调拨单(指定批次属性02和03不为空)时,必须所有订单都是调拨单".R()
                        )
                    );
            }

            var nHasLot04 = groups.Any(n =>
            {
                return !string.IsNullOrEmpty(n.Lot.LOT_ATTR04);
            });

            if (nHasLot04)
            {
                throw new BusinessException(
                        string.Format(
                            "调拨分配不能包含呆滞品(批次属性04不为空)".R()
                            )
                        );
            }
        }

        /// <summary>
        /// Builds one inventory query for all groups. Example: lots (A,x), (A,y), (B,z) as
        /// LOT_ATTR02/LOT_ATTR03 give OrGroup "LOT_ATTR02,A" with LOT_ATTR02 = A and LOT_ATTR03 in
        /// [x,y], and OrGroup "LOT_ATTR02,B" with LOT_ATTR02 = B and LOT_ATTR03 in [z].
        /// </summary>
        private QueryModel GenerateInvLotCondition(
            List<DTO.Api.GroupLotVOrderDetailList> groups,
            DateTime? maxProductDate = null)
        {
            QueryModel queryParams = new QueryModel();

            //商品批次的生产日期必须小于今天
            queryParams.Items.Add(new ConditionItem
            {
                Field = "PRODUCE_DATE",
                Method = QueryMethod.LessThan,
                Value = DateTime.Now.Date
            });

            // A given date acts as an inclusive lower bound, so with the condition above
            // PRODUCE_DATE must fall in [date, today).
            if (maxProductDate != null)
            {
                queryParams.Items.Add(new ConditionItem
                {
                    Field = "PRODUCE_DATE",
                    Method = QueryMethod.GreaterThanOrEqual,
                    Value = maxProductDate.Value
                });
            }

            queryParams.Items.AddRange(BuildLotAttr04EmptyConditions());

            foreach (var condition in groups.GroupBy(n => n.Lot.LOT_ATTR02).Distinct())
            {
                var key = condition.Key;
                // The OrGroup name includes the attribute value, so the equals and in conditions
                // for one LOT_ATTR02 share a group, and each distinct value gets its own.
                var orGroup = "LOT_ATTR02," + key;

                queryParams.Items.Add(
                    new ConditionItem()
                    {
                        Field = "LOT_ATTR02",
                        Method = QueryMethod.Equals,
                        Value = key,
                        OrGroup = orGroup
                    }
                );

                queryParams.Items.Add(
                    new ConditionItem
                    {
                        Field = "LOT_ATTR03",
                        Method = QueryMethod.In,
                        Value = condition.Select(n => n.Lot.LOT_ATTR03).Distinct().ToArray(),
                        OrGroup = orGroup
                    }
                );
            }
            return queryParams;
        }

        protected List<ConditionItem> BuildLotAttr04EmptyConditions()
        {
            // Two LOT_ATTR04 conditions under separate OrGroup names: one compares with an empty
            // string, the other sets no Value.
            return new List<ConditionItem>()
            {
                new ConditionItem(){Field="LOT_ATTR04",Method=QueryMethod.Equals,Value=string.Empty,OrGroup="LOT_ATTR04,1"},
                new ConditionItem(){Field="LOT_ATTR04",Method=QueryMethod.Equals,OrGroup="LOT_ATTR04,2"},
            };
        }

        protected override QueryModel BuildGroupLotConditions(DTO.Query.LotAttributeDTO groupLot)
        {
            // Appends the same LOT_ATTR04 pair to the base per-lot conditions, so per-group
            // lookups follow the rule of the batch query.
            var queryParams = base.BuildGroupLotConditions(groupLot);
            queryParams.Items.AddRange(
                BuildLotAttr04EmptyConditions()
            );
            return queryParams;
        }
    }
}

/*
 * Turns a wave's allocation into shipping pick rows and then saves them line by line.
 * GenerateDetails spreads each allocated inventory quantity over the wave's order assignments. It
 * builds pick rows through the AllocationProcessor and gathers them in a list that Reset
 * recreates; rows from exceed allocation are also kept per inventory. Process then stamps those
 * exceed rows with their replenishment task and hands every gathered row back to the
 * AllocationProcessor, grouped by order and line. GetOrderAllocateResult reads the same list to
 * tell which orders are now fully allocated.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv.UnholdInventory;
using SCM.WMS7.Service.Inv.TempUsed;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Setting.AllocateRule;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor
{
    /// <summary>
    /// 波次分配处理器
    /// </summary>
    public class WaveAllocateProcessor : WaveDistributeAbstratorProcessor
    {
        public WaveAllocateProcessor(IWmsWorkContext unity) : base(unity)
        {
            detailProcessor = unity.Resolve<AllocationProcessor>();
            invUsedService = unity.Resolve<IInvUsedService>();
            // The hook is called last so an override sees the resolved processor; as a virtual
            // call from a constructor it runs before any subclass constructor body, so an override
            // cannot rely on subclass fields set there.
            SetOptions(detailProcessor);
        }

        /// <summary>
        /// Saves the wave's allocation: the exceed picks get their replenishment, then each order
        /// line takes its pick rows through the allocation processor (inventory allocated, line and
        /// order updated).
        /// </summary>
        protected override void Process()
        {
            // Exceed rows get their replenishment id before anything is saved; if SetExceedInfo
            // throws, no line is executed.
            SetExceedInfo();
            foreach (var orderPicks in shippingPickDetails.GroupBy(n => n.SHIPPING_ORDER_ID))
            {
                orderRelatedData.Register(orderPicks.Key);
                foreach (var linePicks in orderPicks.GroupBy(n => n.ORDER_LINE_ID.GetValueOrDefault()))
                {
                    // The order was registered just above, before its line detail is fetched, the
                    // same order GenerateDetails uses; SetProcessData must come before
                    // ManualExceute so the rows run against that line.
                    detailProcessor.SetProcessData(orderRelatedData.GetDetail(linePicks.Key));
                    detailProcessor.ManualExceute(linePicks.ToList());
                }
            }
        }

        #region Others
        /// <summary>
        /// 波次单子下的所有明细，适用于已完成的波次，重算分配
        /// </summary>
        private List<ShippingPickDetailQueryDTO> shippingPickDetails;

        /// <summary>
        /// 波次分配明细处理器
        /// </summary>
        private AllocationProcessor detailProcessor;

        /// <summary>
        /// 超额分配的库存对应的拣货信息集合
        /// </summary>
        protected Dictionary<vinventory, List<ShippingPickDetailQueryDTO>> shippingPickDetailWithInvs;

        /// <summary>
        /// 未确认的补货库存服务
        /// </summary>
        private UnconfirmReplenishmentInventory unconfirmReplenishmentInventory;

        /// <summary>
        /// 预分配的库存信息缓存
        /// </summary>
        private IInvUsedService invUsedService;

        /// <summary>
        /// 波次事件名称
        /// </summary>
        protected override string EventCode => "波次单分配";
        #endregion

        /// <summary>
        /// 设置波次分配选项
        /// </summary>
        /// <param name="detailProcessor"></param>
        protected virtual void SetOptions(AllocationProcessor detailProcessor)
        {
        }

        /// <summary>
        /// 创建组装客户的分配订单数据处理器
        /// </summary>
        /// <param name="generateProcessFactory"></param>
        /// <returns></returns>
        protected override IWaveGenerateProcessData CreateGenerateProcess(IWaveGenerateProcessDataFactory generateProcessFactory)
        {
            AllocatedLevel templateLevel = (AllocatedLevel)Convert.ToInt32(waveTemplateData.GetWaveTemplate().ALLOCATED_LEVEL);
            // The enum name minus its "By" is parsed case-insensitively, so a level named ByX
            // selects the process type X; a name with no matching type makes Enum.Parse throw.
            var generateProcessType = (WaveGenerateProcessDataType)Enum.Parse(typeof(WaveGenerateProcessDataType), templateLevel.ToString().Replace("By", ""), true);
            return generateProcessFactory.Create(generateProcessType, OrderDetailCalcDistributedQty.OrderDetailDistributedQtyType.Allocate);
        }

        /// <summary>
        /// 生成波次分配明细
        /// </summary>
        /// <param name="data"></param>
        /// <param name="allocationDatas"></param>
        /// <param name="allocateResult"></param>
        /// <param name="isExceedAllocate"></param>
        protected override void GenerateDetails(WaveOrderDistributeInfo data, List<AllocateInvData> allocationDatas, IList allocateResult, bool isExceedAllocate = false)
        {
            List<ShippingPickDetailQueryDTO> spds = new List<ShippingPickDetailQueryDTO>();
            // Filling starts at the first assignment not yet fully distributed; if every one is
            // complete, the last one is used and takes the surplus.
            int currentIndex = data.ORDER_ASSIGN_INFO_LIST.FindIndex(n => !n.IsDistributedCompleted());
            if (currentIndex < 0)
            {
                currentIndex = data.ORDER_ASSIGN_INFO_LIST.Count - 1;
            }
            if (isExceedAllocate && shippingPickDetailWithInvs == null)
            {
                shippingPickDetailWithInvs = new Dictionary<vinventory, List<ShippingPickDetailQueryDTO>>();
            }
            // The last assignment is never capped, so quantity left over once the others are full
            // lands on it and the while loop always ends.
            var lastInf = data.ORDER_ASSIGN_INFO_LIST[data.ORDER_ASSIGN_INFO_LIST.Count - 1];
            foreach (var invData in allocationDatas)
            {
                var orderQty = invData.AllocatedQty;
                while (orderQty > 0)
                {
                    var orderInfo = data.ORDER_ASSIGN_INFO_LIST[currentIndex];
                    decimal distributedQty = 0;
                    if (orderInfo == lastInf)
                    {
                        distributedQty = orderQty;
                    }
                    else
                    {
                        // Example: assignments ordered 5 and 3, both at 0, and an inventory chunk
                        // of 10: the first takes min(10, 5) = 5 and is complete, so the index
                        // moves on; the last then takes the remaining 5, above its 3.
                        distributedQty = Math.Min(orderQty, orderInfo.ORDER_QTY - orderInfo.DISTRIBUTED_QTY);
                    }
                    // A full non-last assignment yields 0, so the loop just moves to the next one.
                    if (distributedQty <= 0)
                    {
                        currentIndex++;
                        continue;
                    }
                    orderInfo.DISTRIBUTED_QTY += distributedQty;
                    orderQty -= distributedQty;
                    // The last assignment keeps the index so later inventory chunks also land on
                    // it.
                    if (orderInfo.IsDistributedCompleted() && orderInfo != lastInf) currentIndex++;
                    orderRelatedData.Register(orderInfo.SHIPPING_ORDER_ID);
                    detailProcessor.SetProcessData(orderRelatedData.GetDetail(orderInfo.LINE_ID));
                    // Pick rows are matched against this one inventory record only, for exactly
                    // the slice just given to this order line.
                    var temp_spds = detailProcessor.MatchInventory(new List<vinventory> { invData.Inv }, ref distributedQty, invData.PackDetail, invData.WholeCaseFlag, true);
                    spds.AddRange(temp_spds);
                    if (isExceedAllocate)
                    {
                        if (!shippingPickDetailWithInvs.ContainsKey(invData.Inv))
                        {
                            shippingPickDetailWithInvs.Add(invData.Inv, new List<ShippingPickDetailQueryDTO>());
                        }
                        foreach (var spd in temp_spds)
                        {
                            // The hook sees the row before LOC is overwritten with the
                            // replenishment target location, which SetExceedInfo later uses to
                            // look up the replenishment id.
                            FillOrgLoc(spd, invData.Inv);
                            spd.LOC = invData.SkuRep.LOC;
                        }
                        shippingPickDetailWithInvs[invData.Inv].AddRange(temp_spds);
                    }
                }
            }
            // Relies on Reset having created the list; Process later saves every row gathered
            // here.
            shippingPickDetails.AddRange(spds);
            if (allocateResult != null && allocateResult is List<ShippingPickDetailQueryDTO>)
            {
                if (!isExceedAllocate)//超额分配的拣货信息待分配成功之后再加入缓存
                {
                    foreach (var spd in spds)
                    {
                        // Recording the quantity under the inventory's key fields lets later
                        // allocation in the same run count it as used.
                        invUsedService.Record(CommonMethod.GenerateUniqueKey(spd, ModelMutilKeyFields.InvKeyFields), spd.ALLOCATED_QTY.GetValueOrDefault());
                    }
                }
                var allocateResultCollection = allocateResult as List<ShippingPickDetailQueryDTO>;
                allocateResultCollection.AddRange(spds);
            }
            // Subclass hook that sees all rows built in this call, exceed ones included.
            FillNewDetails(spds);
        }

       
        /// <summary>
        /// 补充拣货明细相应数据
        /// </summary>
        /// <param name="spds"></param>
        protected virtual void FillNewDetails(List<ShippingPickDetailQueryDTO> spds)
        {

        }
        /// <summary>
        /// 补充原货位信息
        /// </summary>
        /// <param name="spd"></param>
        /// <param name="inv"></param>
        protected virtual void FillOrgLoc(ShippingPickDetailQueryDTO spd, vinventory inv)
        {

        }
        /// <summary>
        /// 创建波次分配结果数据收集对象
        /// </summary>
        /// <returns></returns>
        protected override IList InitGenerateDetailData()
        {
            return new List<ShippingPickDetailQueryDTO>();
        }


        /// <summary>
        /// 设置超值分配的相关信息
        /// </summary>
        protected virtual void SetExceedInfo()
        {
            // Stays null unless some exceed allocation ran.
            if (shippingPickDetailWithInvs != null)
            {
                foreach (var kv in shippingPickDetailWithInvs)
                {
                    foreach (var spd in kv.Value)
                    {
                        spd.IS_EXCEED_ALLOCATE = "Y";
                        // The lookup pairs the source inventory with the target LOC set in
                        // GenerateDetails.
                        var replenshmentId = overAllocateProcess.GetReplenshmentId(kv.Key, spd.LOC);
                        // With partial execution allowed, a row without a replenishment task is
                        // still marked exceed but is saved with no replenishment id.
                        if (this.IsAllowPartExecute && string.IsNullOrEmpty(replenshmentId))
                        {
                            continue;
                        }
                        //只有当补货单生成失败，异常情况出现，则终止
                        if (string.IsNullOrEmpty(replenshmentId))
                        {
                            throw new BusinessException($"库存[{kv.Key.LOT},{kv.Key.LOC},{kv.Key.LPN_ID},{kv.Key.CASE_ID}]至货位[{spd.LOC}]未生成补货任务");
                        }
                        spd.REPLENISHMENT_ID = replenshmentId;
                        spd.REPLENISHMENT_STATUS = ReplenishmentStatus.New.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// 重置操作
        /// </summary>
        protected override void Reset()
        {
            base.Reset();
            // The used-inventory cache and the row list are cleared together so one run's recorded
            // quantities do not leak into the next.
            invUsedService.Reset();
            shippingPickDetails = new List<ShippingPickDetailQueryDTO>();

        }

        /// <summary>
        /// 获取出库单据的分配结果
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="vdetails"></param>
        /// <returns></returns>
        protected override List<OrderAllocateResult> GetOrderAllocateResult(List<string> orderIds, List<v_shipping_detail_list> vdetails)
        {
            // Null means Reset has not run yet, so there are no results to report.
            if (this.shippingPickDetails == null)
            {
                return new List<OrderAllocateResult>();
            }
            var detailGroups = vdetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
            var pickGroups = this.shippingPickDetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
            return orderIds.Select(n =>
            {
                var allocStatus = false;
                if (!detailGroups.ContainsKey(n))
                {
                    // An order with no detail rows counts as fully allocated.
                    allocStatus = true;
                }
                else if (pickGroups.ContainsKey(n))
                {
                    var subDetails = detailGroups[n];
                    var allocatedGroups = pickGroups[n].GroupBy(t => t.ORDER_LINE_ID).ToDictionary(s => s.Key, t => t.Sum(m => m.ALLOCATED_QTY));
                    // Every detail row must have picks: the number of distinct picked line ids
                    // must equal the number of detail rows.
                    if (subDetails.Count == allocatedGroups.Count)
                    {
                        bool status = true;
                        foreach (var detail in subDetails)
                        {
                            if (allocatedGroups.ContainsKey(detail.LINE_ID))
                            {
                                // Example: ORDER_QTY 10, new picks 6, earlier allocated 2, picked
                                // 1, shipped 1: 10 > 10 is false, so the line counts as covered; a
                                // total of 9 would fail the order.
                                if (!(detail.ORDER_QTY > (allocatedGroups[detail.LINE_ID] + detail.ALLOCATED_QTY + detail.PICKED_QTY + detail.SHIPPED_QTY))) continue;
                            }
                            status = false;
                            break;
                        }
                        if (status)
                        {
                            allocStatus = true;
                        }
                    }
                }
                // Orders that have detail rows but no picks in this run stay false.
                return new OrderAllocateResult { ShippingOrderId = n, IsDetailAllAllocated = allocStatus };
            }).ToList();
        }
    }
}

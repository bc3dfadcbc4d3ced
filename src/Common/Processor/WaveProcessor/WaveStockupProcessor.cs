/*
 * Builds the stock-up lines for a wave and saves them against the orders, and separately turns
 * stock-up lines held at wave level into order stock-up lines once a replenishment has confirmed
 * quantity to spare. In the wave path, InitRuleInfo loads and checks the stock-up rule, and
 * CreateGenerateProcess picks a generate process from the template's allocated level.
 * GenerateDetails then spreads each allocated quantity over the orders' assign infos and collects
 * the new lines in the stockups field, and Process writes them order line by order line and
 * commits. Reset gives each run a fresh stockups list. In the excess path,
 * GetExcessAllocateWaveIds, CreateExcessAllocate and then ExcessAllocateComplete share the
 * excessWaveIds field, so they must be called in that order on the same instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.FlagData;
using SCM.WMS7.Service.Common.OrderDetailCalcDistributedQty;
using SCM.WMS7.Service.Common.PackDetailExtensionPer;
using SCM.WMS7.Service.Common.Processor.WaveProcessor.StockupTiming;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv.UnholdInventory;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Inv;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Repository;
using SCM.WMS7.Service.Setting;
using SCM.WMS7.Service.Setting.AllocateRule;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor
{
    /// <summary>
    ///创建备货波次并维护相关表信息
    /// </summary>
    public partial class WaveStockupProcessor : WaveDistributeAbstratorProcessor, IWaveStockupProcessor, IHasDataCollect
    {
        #region 字段
        /// <summary>
        /// Stock-up lines built by GenerateDetails in the current run; Reset replaces the list, and
        /// Process and GetOrderAllocateResult read it.
        /// </summary>
        protected List<shipping_stockup_detail> stockups;
        /// <summary>
        /// Shared by Process, GenerateDetails and GenerateStockup; SetProcessData must be called
        /// with an order line before the calls that act on that line.
        /// </summary>
        protected StockupProcessor detailProcessor;
        /// <summary>
        /// Loaded together with ruleDetails in InitRuleInfo and checked there before any use.
        /// </summary>
        private stockup_rule rule;
        private List<stockup_rule_detail> ruleDetails;
        private UnconfirmReplenishmentInventory unconfirmReplenishmentInventory;
        /// <summary>
        /// Given the rule in InitRuleInfo; GenerateDetails asks it, per order line and inventory
        /// pair, whether the new lines create a device task.
        /// </summary>
        private IFlagStockupCreateDeviceTask flagStockupCreateDeviceTask;
        /// <summary>
        /// Backing field for the lazily resolved SkuStockupInv property.
        /// </summary>
        private ISkuStockupInv skuStockupInv;
        #endregion

        /// <summary>
        /// Only the detail processor and the device-task flag are resolved here; the flag gets its
        /// rule later, in InitRuleInfo.
        /// </summary>
        public WaveStockupProcessor(IWmsWorkContext unity) : base(unity)
        {
            detailProcessor = unity.Resolve<StockupProcessor>();
            flagStockupCreateDeviceTask = unity.Resolve<IFlagStockupCreateDeviceTask>();
        }

        /// <summary>
        /// The waves handled by the last CreateExcessAllocate, for ExcessAllocateComplete.
        /// </summary>
        private List<string> excessWaveIds;

        /// <summary>
        /// Saves the wave's stock-up lines order line by order line through the stock-up processor
        /// (wave lines with LINE_ID 0 go to wave_stockup_detail), adds them to the lines' and
        /// orders' stock-up quantities and statuses, then commits.
        /// </summary>
        protected override void Process()
        {
            // Set once before the loop, so every CreateDetails call below sees it.
            detailProcessor.SetSupportWaveStockupDetail(true);
            foreach (var orderStockups in stockups.GroupBy(n => n.SHIPPING_ORDER_ID))
            {
                // The order must be registered before GetDetail can return its lines.
                orderRelatedData.Register(orderStockups.Key);
                // GetValueOrDefault puts lines with no ORDER_LINE_ID in group 0.
                foreach (var lineStockups in orderStockups.GroupBy(n => n.ORDER_LINE_ID.GetValueOrDefault()))
                {
                    var lines = lineStockups.ToList();
                    // Every line is stamped with the wave being processed before it is saved.
                    lines.ForEach(n => n.WAVE_ID = relatedData.WaveId);
                    // Points the processor at this order line, so the following three calls act on
                    // it.
                    detailProcessor.SetProcessData(orderRelatedData.GetDetail(lineStockups.Key));
                    detailProcessor.CreateDetails(lines);
                    detailProcessor.UpdateDetail();
                    // The line's added stock-up quantity is the sum of its new lines, nulls
                    // counted as 0; for example, lines of 3 and 5 add 8.
                    detailProcessor.UpdateOrderInfo(lines.Sum(n => n.STOCKUP_QTY.GetValueOrDefault()));
                }
                // Runs once per order, after all of its lines have been updated.
                detailProcessor.UpdateOrderStatus();
            }
            // A single commit covers every order of the run.
            unitOfWork.Commit();
        }

        /// <summary>
        /// The waves holding wave stock-up lines of the replenishment's owner and SKU, when the
        /// replenishment can feed excess stock-up (done or closed, moved, excess status open).
        /// </summary>
        public List<string> GetExcessAllocateWaveIds(string replenishmentId)
        {
            // A replenishment that is missing or not open for excess stock-up yields an empty
            // list.
            var rep = unitOfWork.GetByQuery<replenishment>(n => n.REPLENISHMENT_ID == replenishmentId).FirstOrDefault();
            if (rep == null || !IsExcessAllocateOpenRep(rep))
            {
                return new List<string>();
            }
            // Any wave with a wave stock-up line of this owner and SKU is returned, whatever its
            // quantity; empty wave ids are dropped and duplicates removed.
            return unitOfWork.GetByQuery<wave_stockup_detail>(n => n.OWNER_ID == rep.OWNER_ID && n.SKU_ID == rep.SKU_ID)
                .Select(n => n.WAVE_ID).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
        }

        /// <summary>
        /// Turns the wave stock-up lines waiting on the replenishment into order stock-up lines:
        /// per wave, its lines of the replenishment's owner and SKU are prepared (orders, SKUs,
        /// packs); whole-case lines (FCL_LOGO) take whole groups, the others take pieces, out of
        /// the replenishment's confirmed quantity not yet used; the new lines are saved, used-up
        /// wave lines deleted and the replenishment completed once used up.
        /// </summary>
        public void CreateExcessAllocate(List<string> waveIds, string replenishmentId, AdditionalProcess.WaveExcessStockupPrepareDataProcess process)
        {
            // Stored before the checks, so after an early return ExcessAllocateComplete still
            // works on these waves.
            excessWaveIds = waveIds;
            var rep = unitOfWork.GetByQuery<replenishment>(n => n.REPLENISHMENT_ID == replenishmentId).FirstOrDefault();
            if (rep == null || !IsExcessAllocateOpenRep(rep))
            {
                return;
            }
            // Wrapped in a list because the generate helpers walk a list of replenishments; the
            // same instance collects EXCESS_STOCKUP_QTY across all the waves.
            var reps = new List<replenishment> { rep };
            var skuPackService = unity.Resolve<ISkuPackService>();
            // May be null; GenerateStockup then falls back to each line's own OWNER_ID.
            var skuOwnerId = ownerInfo.GetOwner(rep.OWNER_ID, false)?.SKU_OWNER_ID;
            foreach (var waveId in waveIds)
            {
                // Only lines with quantity left can be turned into order lines, and the helpers
                // below need a non-empty list.
                var details = unitOfWork.GetByQuery<wave_stockup_detail>(n => n.WAVE_ID == waveId && n.OWNER_ID == rep.OWNER_ID && n.SKU_ID == rep.SKU_ID)
                    .Where(n => n.STOCKUP_QTY.GetValueOrDefault() > 0).ToList();
                if (details.Count == 0)
                {
                    continue;
                }
                // The data the lines need (orders, SKUs, packs) is prepared before they are split.
                process.Exceute(details);
                // Worked out over all of the wave's lines: if any one has an LPN, every new line
                // takes the replenishment's TO_LPN_ID.
                var hasLpnId = details.Any(n => !string.IsNullOrEmpty(n.LPN_ID));
                var newStockups = new List<shipping_stockup_detail>();
                // Whole-case lines are served first, so they get the first claim on the
                // replenishment's remaining quantity.
                var wholeCaseStockups = details.Where(n => !string.IsNullOrEmpty(n.FCL_LOGO)).ToList();
                if (wholeCaseStockups.Count > 0)
                {
                    GenerateFlcWholeCase(reps, newStockups, skuPackService, hasLpnId, skuOwnerId, wholeCaseStockups);
                }
                var pieceStockups = details.Where(n => string.IsNullOrEmpty(n.FCL_LOGO)).ToList();
                if (pieceStockups.Count > 0)
                {
                    // A pack quantity of 1 turns off the rounding to pack multiples in GenerateEA.
                    GenerateEA(pieceStockups, reps, newStockups, skuPackService, hasLpnId, skuOwnerId, 1);
                }
                // Insert and delete are queued per wave; the quantities taken have already been
                // charged to the replenishment.
                TransferDetails(details, newStockups);
            }
            // Runs after all waves, so the status reflects the total taken from the replenishment.
            UpdateReplenishments(reps);
        }

        /// <summary>
        /// After CreateExcessAllocate is committed: the stock-up status of each of its waves is
        /// worked out again from its orders.
        /// </summary>
        public void ExcessAllocateComplete()
        {
            // Null until CreateExcessAllocate has been called on this instance.
            if (excessWaveIds == null)
            {
                return;
            }
            var stockupService = unity.Resolve<IWaveStockupService>() as WaveStockupService;
            foreach (var waveId in excessWaveIds)
            {
                var waveOrder = unitOfWork.GetByQuery<wave>(n => n.WAVE_ID == waveId).FirstOrDefault();
                if (waveOrder == null)
                {
                    continue;
                }
                // Every order in the wave is passed, not only those that got new lines.
                var orderIds = unitOfWork.GetByQuery<wave_detail>(n => n.WAVE_ID == waveId).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                stockupService.UpdateWaveStatusById(waveOrder, orderIds);
            }
        }

        /// <summary>
        /// The exceed-allocate step shares this processor's owner, template and related data.
        /// </summary>
        protected override ExceedAllocate.IWaveExceedAllocateProcess GetOverAllocateProcess()
        {
            return new ExceedAllocate.WaveStockupExceedAllocateProcess(unity, ownerInfo, waveTemplateData, relatedData);
        }

        /// <summary>
        /// 备货库存【已备货数量与库存掩码】
        /// </summary>
        private ISkuStockupInv SkuStockupInv => skuStockupInv ?? (skuStockupInv = unity.Resolve<ISkuStockupInv>());

        #region 属性
        /// <summary>
        /// 不在分配库存处理器中记录已分配库存
        /// </summary>
        protected override bool IsRecordAllocatedInvInAllocateInvProcessor
        {
            // Stock-up lines are added to SkuStockupInv in GenerateDetails instead.
            get { return false; }
        }

        /// <summary>
        /// 参与波次备货库存掩码【用于验证库存是否能够用于备货】
        /// </summary>
        protected override string[] UniqueKeyFields
        {
            // Uses the same key fields as the stock-up inventory, so both match inventory records
            // the same way.
            get { return SkuStockupInv.UniqueKeyFields; }
        }

        protected override string[] TrackingLotFields
        {
            // Lot key fields come from the same stock-up inventory source.
            get { return SkuStockupInv.LotKeyFields; }
        }

        protected override ExcuteMode ExcuteMode
        {
            get { return ExcuteMode.Strict; }
        }

        /// <summary>
        /// 事件编码
        /// </summary>
        protected override string EventCode
        {
            get
            {
                return "波次单备货";
            }
        }
        #endregion

        #region 初始化
        /// <summary>
        /// 初始化规则
        /// </summary>
        protected override void InitRuleInfo(owner owner, wave_template waveTemplate)
        {
            // The template's rule is used, and the owner's rule is used only when the template's
            // is null or empty.
            var stockupRuleId = string.IsNullOrEmpty(waveTemplate.STOCKUP_RULE_ID) ? owner.STOCKUP_RULE_ID : waveTemplate.STOCKUP_RULE_ID;
            rule = airi.GetStockupRule(stockupRuleId);
            ruleDetails = airi.GetStockupRuleDetails(stockupRuleId);
            // Both checks run after the rule and its details are loaded; each throws
            // BusinessException and stops initialisation.
            CheckStockupRuleExist();
            CheckStockupRuleTrackingLpnConstraint();

            // The device-task flag is set up only with a rule that passed the checks.
            flagStockupCreateDeviceTask.Init(rule);
        }

        #region 检查备货规则
        /// <summary>
        /// 检查备货规则是否存在
        /// </summary>
        private void CheckStockupRuleExist()
        {
            // A rule that is missing or whose IS_ACTIVE is anything other than "Y" is rejected.
            if (rule == null || rule.IS_ACTIVE != "Y")
            {
                throw new BusinessException(C.R("请设置货主的备货规则!"));
            }
            // An active rule with no detail rows is also rejected.
            if (ruleDetails.Count == 0)
            {
                throw new BusinessException(C.R("Outbound_000498"));
            }
        }
        /// <summary>
        /// 检查备货规则是否设置了LPN约束信息
        /// </summary>
        private void CheckStockupRuleTrackingLpnConstraint()
        {
            // Any non-empty LPN constraint id is refused, because wave stock-up does not support
            // it.
            if (!string.IsNullOrEmpty(rule.TRACKING_LPN_CONSTRAINTS_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}[1]波次备货不支持设置{2}"), C.R("STOCKUP_RULE_ID"), rule.STOCKUP_RULE_ID, C.R("TRACKING_LPN_CONSTRAINTS_ID")));
            }
        }
        #endregion
        #endregion

        #region 可移动库存查询
        /// <summary>
        /// 创建备货生成流程数据
        /// </summary>
        /// <param name="generateProcessFactory"></param>
        /// <returns></returns>
        protected override IWaveGenerateProcessData CreateGenerateProcess(IWaveGenerateProcessDataFactory generateProcessFactory)
        {
            // ALLOCATED_LEVEL is converted to a number and cast to AllocatedLevel.
            AllocatedLevel level = (AllocatedLevel)Convert.ToInt32(waveTemplateData.GetWaveTemplate().ALLOCATED_LEVEL);
            // The level's name without "By" is parsed case-insensitively as a generate type, so a
            // level named ByX maps to type X; Enum.Parse throws if no such type exists.
            WaveGenerateProcessDataType type = (WaveGenerateProcessDataType)Enum.Parse(typeof(WaveGenerateProcessDataType), level.ToString().Replace("By", ""), true);
            return generateProcessFactory.Create(type, OrderDetailDistributedQtyType.Stockup);
        }
        #endregion

        #region 生成备货明细
        /// <summary>
        /// 生成备货明细
        /// </summary>
        protected override void GenerateDetails(WaveOrderDistributeInfo data, List<AllocateInvData> allocationDatas, IList allocateResult, bool isExceedAllocate = false)
        {
            var waveTempalte = waveTemplateData.GetWaveTemplate();
            // Distribution starts at the first assign info that is not yet complete.
            int assignIndex = data.ORDER_ASSIGN_INFO_LIST.FindIndex(n => !n.IsDistributedCompleted());
            if (assignIndex < 0)
            {
                // If all are complete, the last one takes the whole quantity.
                assignIndex = data.ORDER_ASSIGN_INFO_LIST.Count - 1;
            }

            // The last info absorbs whatever is left, even past its ORDER_QTY.
            WaveOrderDistributeAssignInfo lastAssignInfo = data.ORDER_ASSIGN_INFO_LIST[data.ORDER_ASSIGN_INFO_LIST.Count - 1];
            List<shipping_stockup_detail> newStockups = new List<shipping_stockup_detail>();
            foreach (AllocateInvData allocateData in allocationDatas)
            {
                // Each allocated inventory record is spread over the assign infos in order, and
                // the index carries over to the next record.
                decimal remainAllocateQty = allocateData.AllocatedQty;
                while (remainAllocateQty > 0)
                {
                    WaveOrderDistributeAssignInfo assignInfo = data.ORDER_ASSIGN_INFO_LIST[assignIndex];
                    decimal assignableQty = 0;
                    //最后一个分配信息承接全部剩余数量
                    if (assignInfo == lastAssignInfo)
                    {
                        assignableQty = remainAllocateQty;
                    }
                    else
                    {
                        // Infos other than the last take at most their open quantity. For example,
                        // with infos of 5 and 3 (the second being last) and 10 allocated, the
                        // first gets 5, the index moves on, and the last gets 5.
                        assignableQty = Math.Min(remainAllocateQty, assignInfo.ORDER_QTY - assignInfo.DISTRIBUTED_QTY);
                    }

                    // A zero share moves the index on to the next info.
                    if (assignableQty <= 0)
                    {
                        // A full info is skipped. The last info always takes a positive remainder,
                        // so the loop ends there.
                        assignIndex++;
                        continue;
                    }
                    assignInfo.DISTRIBUTED_QTY += assignableQty;
                    remainAllocateQty -= assignableQty;
                    // The index moves only off infos other than the last.
                    if (assignInfo.IsDistributedCompleted() && assignInfo != lastAssignInfo)
                    {
                        assignIndex++;
                    }
                    // The order is registered and its line set before the processor builds lines
                    // for it.
                    orderRelatedData.Register(assignInfo.SHIPPING_ORDER_ID);
                    detailProcessor.SetProcessData(orderRelatedData.GetDetail(assignInfo.LINE_ID));
                    // The flag sees this order line and this inventory, so the device-task choice
                    // is made for each pair.
                    flagStockupCreateDeviceTask.SetProcessOrderDetail(detailProcessor.Detail);
                    flagStockupCreateDeviceTask.SetInv(allocateData.Inv);
                    // Lines are built from this one inventory record, using the template's carton
                    // and a "Y"/"N" device-task flag.
                    List<shipping_stockup_detail> dbNewStockups = detailProcessor.GenerateStockups(new List<vinventory>() { allocateData.Inv }, assignableQty, allocateData.PackDetail, allocateData.WholeCaseFlag, waveTemplateData.GetWaveTemplate().CARTON_ID, flagStockupCreateDeviceTask.IsCreateDeviceTask() ? "Y" : "N");
                    // May set the new lines' LINE_ID to 0 when the template gives replenishment
                    // priority.
                    SetWaveStockupDetails(dbNewStockups, isExceedAllocate, allocateData.Inv);

                    if (isExceedAllocate)
                    {
                        foreach (shipping_stockup_detail item in dbNewStockups)
                        {
                            // With replenishment priority the location is the placeholder;
                            // otherwise it is the SKU replenishment's location.
                            item.LOC = waveTempalte.IsExceedAllocateRepPriority() ? allocateData.ToLocPlaceHolder : allocateData.SkuRep.LOC;
                            if (allocateData.DiffFields != null)
                            {
                                // The allocation's DiffFields are passed to ClearNew for each new
                                // line.
                                item.ClearNew<shipping_stockup_detail>(allocateData.DiffFields);
                            }
                        }
                    }
                    newStockups.AddRange(dbNewStockups);
                }
            }
            // Kept for Process and GetOrderAllocateResult.
            stockups.AddRange(newStockups);

            // Recorded in the stock-up inventory, so allocation later in the same run sees the
            // quantity already stocked up.
            SkuStockupInv.AddRange(newStockups);

            //返回结果
            if (allocateResult != null && allocateResult is List<shipping_stockup_detail>)
            {
                (allocateResult as List<shipping_stockup_detail>).AddRange(newStockups);
            }
        }
        /// <summary>
        /// 生成具体待创建的实体信息清单
        /// </summary>
        /// <returns></returns>
        protected override IList InitGenerateDetailData()
        {
            //明细列表
            List<shipping_stockup_detail> stockups = new List<shipping_stockup_detail>();
            // A new empty list, separate from the stockups field, which the local variable hides.
            return stockups;
        }
        /// <summary>
        /// 超额分配补货优先时，重置备货明细行号
        /// </summary>
        /// <param name="newStockups"></param>
        /// <param name="isExceedAllocate"></param>
        /// <param name="inv"></param>
        private void SetWaveStockupDetails(List<shipping_stockup_detail> newStockups, bool isExceedAllocate, vinventory inv)
        {
            // Nothing changes unless the template gives exceed-allocate replenishment priority.
            if (!waveTemplateData.GetWaveTemplate().IsExceedAllocateRepPriority())
            {
                return;
            }
            // Lines from exceed allocation or from unconfirmed-replenishment inventory get LINE_ID
            // 0, which marks them as wave lines for Process.
            if (isExceedAllocate || inv.IsUncomfirmRepInv())
            {
                foreach (var item in newStockups)
                {
                    item.LINE_ID = 0;
                }
            }
        }
        #endregion

        protected override void Reset()
        {
            base.Reset();
            // Each run starts with an empty list, after the base class's reset.
            stockups = new List<shipping_stockup_detail>();
        }

        protected override List<OrderAllocateResult> GetOrderAllocateResult(List<string> orderIds, List<v_shipping_detail_list> vdetails)
        {
            // Null only before the first Reset.
            if (stockups == null)
            {
                return new List<OrderAllocateResult>();
            }
            // Order lines and new stock-up lines are indexed by order for the lookups below.
            var detailGroups = vdetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
            var stockupGroups = stockups.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
            return orderIds.Select(n =>
             {
                 bool isDetailAllAllocated = false;
                 // An order with no detail rows counts as fully allocated. An order with rows but
                 // no new stock-up lines stays false.
                 if (!detailGroups.ContainsKey(n))
                 {
                     isDetailAllAllocated = true;
                 }
                 else if (stockupGroups.ContainsKey(n))
                 {
                     var curOrderDetails = detailGroups[n];
                     // New stock-up quantity is summed per order line, with a null ORDER_LINE_ID
                     // keyed as 0.
                     var curOrderStockuoQtyDict = stockupGroups[n].GroupBy(p => p.ORDER_LINE_ID).ToDictionary(q => q.Key.GetValueOrDefault(), s => s.Sum(m => m.STOCKUP_QTY.GetValueOrDefault()));
                     // Every order line must have new stock-up lines; otherwise the order stays
                     // not fully allocated.
                     if (curOrderDetails.Count == curOrderStockuoQtyDict.Count)
                     {
                         bool isEachDetailAllAllocated = true;
                         foreach (var detail in curOrderDetails)
                         {
                             decimal stockupQty;
                             if (curOrderStockuoQtyDict.ContainsKey(detail.LINE_ID))
                             {
                                 // A line's covered quantity is its new stock-up plus the larger
                                 // of its existing STOCKUP_QTY and its allocated+picked+shipped.
                                 // That sum is null, and so counts as 0, if any part is null. For
                                 // example: new 4, existing 3 and allocated 5 give 4+5=9.
                                 stockupQty = Math.Max(curOrderStockuoQtyDict[detail.LINE_ID] + detail.STOCKUP_QTY.GetValueOrDefault(), curOrderStockuoQtyDict[detail.LINE_ID] + (detail.ALLOCATED_QTY + detail.PICKED_QTY + detail.SHIPPED_QTY).GetValueOrDefault());
                                 // With ORDER_QTY 10 and covered 9, the line and so the order is
                                 // not fully allocated.
                                 if (detail.ORDER_QTY > stockupQty)
                                 {
                                     isEachDetailAllAllocated = false;
                                     break;
                                 }
                             }
                             else
                             {
                                 isEachDetailAllAllocated = false;
                                 break;
                             }

                         }
                         if (isEachDetailAllAllocated)
                         {
                             isDetailAllAllocated = true;
                         }
                     }
                 }
                 return new OrderAllocateResult() { ShippingOrderId = n, IsDetailAllAllocated = isDetailAllAllocated };
             }).ToList();

        }

        #region 超额补货生成备货明细
        /// <summary>
        /// 是否为可用于超额备货的已完成补货
        /// </summary>
        private bool IsExcessAllocateOpenRep(replenishment replenishment)
        {
            // Status must be Complete or Closed (compared by enum name), the replenishment must
            // have a MOVE_ID, and its excess stock-up status must be Open.
            return new string[] { ReplenishmentStatus.Conmplete.ToString(), ReplenishmentStatus.Closed.ToString() }.Contains(replenishment.REPLENISHMENT_STATUS_SC)
                && !string.IsNullOrEmpty(replenishment.MOVE_ID)
                && replenishment.EXCESS_STOCKUP_STATUS_SC == ReplenishmentExcessStockupStatus.Open;
        }

        /// <summary>
        /// 按整包装生成备货明细
        /// </summary>
        private void GenerateWholePack(List<wave_stockup_detail> stockups, List<replenishment> replenishments, List<shipping_stockup_detail> newStockups, ISkuPackService skuPackService, bool hasLpnId, string skuOwnerId, decimal packQty)
        {
            // Replenishments and stock-up lines are walked in step; repIndex-- makes the loop
            // retry the same replenishment with the next line.
            int stockupIndex = 0;
            List<wave_stockup_detail> remainStockups = new List<wave_stockup_detail>();
            for (int repIndex = 0; repIndex < replenishments.Count; repIndex++)
            {
                replenishment rep = replenishments[repIndex];
                wave_stockup_detail stockup = stockups[stockupIndex];
                // The replenishment's confirmed quantity not yet used for excess stock-up.
                decimal repRemainQty = rep.REP_CONFIRM_QTY.GetValueOrDefault() - rep.EXCESS_STOCKUP_QTY.GetValueOrDefault();
                // A replenishment with less than one pack left is skipped.
                if (repRemainQty < packQty)
                {
                    continue;
                }
                decimal qty = Math.Min(repRemainQty, stockup.STOCKUP_QTY.GetValueOrDefault());
                if (qty >= packQty)
                {
                    // Rounded down to whole packs: with 25 left, a line of 30 and a pack of 10,
                    // qty is 25 and then 20.
                    qty -= qty % packQty;
                }
                else if (stockup.STOCKUP_QTY.GetValueOrDefault() < packQty)
                {
                    //不足一包的备货明细稍后合并处理
                    remainStockups.Add(stockup);
                    stockupIndex++;
                    repIndex--;
                    if (stockupIndex == stockups.Count)
                    {
                        break;
                    }
                    continue;
                }
                if (qty == 0)
                {
                    continue;
                }
                // The quantity is moved from the wave line to the replenishment's excess total
                // before the order line is built.
                stockup.STOCKUP_QTY -= qty;
                rep.EXCESS_STOCKUP_QTY += qty;
                shipping_stockup_detail newStockup = GenerateStockup(skuPackService, hasLpnId, skuOwnerId, rep, stockup, qty);
                newStockups.Add(newStockup);
                // A used-up line advances the line index; the walk ends when no lines remain.
                if (stockup.STOCKUP_QTY == 0)
                {
                    stockupIndex++;
                    if (stockupIndex == stockups.Count)
                    {
                        break;
                    }
                }
                // A replenishment with quantity left is retried on the next line.
                if (rep.REP_CONFIRM_QTY.GetValueOrDefault() - rep.EXCESS_STOCKUP_QTY.GetValueOrDefault() > 0)
                {
                    repIndex--;
                }
            }

            // Second pass: set-aside lines are combined into one full pack at a time, charged to
            // the first replenishment that still has a pack left.
            Dictionary<wave_stockup_detail, decimal> assignQtys = new Dictionary<wave_stockup_detail, decimal>();
            while (remainStockups.Count > 0)
            {
                replenishment rep = replenishments.FirstOrDefault(n => n.REP_CONFIRM_QTY.GetValueOrDefault() - n.EXCESS_STOCKUP_QTY.GetValueOrDefault() >= packQty);
                if (rep == null)
                {
                    break;
                }
                decimal needQty = packQty;
                for (int i = 0; i < remainStockups.Count; i++)
                {
                    wave_stockup_detail stockup = remainStockups[i];
                    // Lines fill the pack in order. With a pack of 10 and lines of 4, 3 and 5, the
                    // lines give 4, 3 and 3, and the last keeps 2.
                    decimal qty = Math.Min(needQty, stockup.STOCKUP_QTY.GetValueOrDefault());
                    needQty -= qty;
                    assignQtys.Add(stockup, qty);
                    if (needQty == 0)
                    {
                        break;
                    }
                }
                // If the remaining lines cannot fill a whole pack, the pass stops without building
                // anything for them.
                if (needQty != 0)
                {
                    break;
                }
                foreach (KeyValuePair<wave_stockup_detail, decimal> item in assignQtys)
                {
                    shipping_stockup_detail newStockup = GenerateStockup(skuPackService, hasLpnId, skuOwnerId, rep, item.Key, item.Value);
                    item.Key.STOCKUP_QTY -= item.Value;
                    newStockups.Add(newStockup);
                }
                // The replenishment is charged exactly one pack for each combined group.
                rep.EXCESS_STOCKUP_QTY += packQty;
                assignQtys.Clear();
                // Used-up lines are dropped, so the next round starts from what is left.
                remainStockups.RemoveAll(n => n.STOCKUP_QTY.GetValueOrDefault() == 0);
            }
        }

        /// <summary>
        /// 按最小单位生成备货明细
        /// </summary>
        private void GenerateEA(List<wave_stockup_detail> stockups, List<replenishment> replenishments, List<shipping_stockup_detail> newStockups, ISkuPackService skuPackService, bool hasLpnId, string skuOwnerId, decimal packQty)
        {
            // Same stepwise walk as GenerateWholePack, without the pass for small lines; the
            // caller guarantees at least one line.
            int stockupIndex = 0;
            for (int repIndex = 0; repIndex < replenishments.Count; repIndex++)
            {
                replenishment rep = replenishments[repIndex];
                wave_stockup_detail stockup = stockups[stockupIndex];
                decimal qty = Math.Min(rep.REP_CONFIRM_QTY.GetValueOrDefault() - rep.EXCESS_STOCKUP_QTY.GetValueOrDefault(), stockup.STOCKUP_QTY.GetValueOrDefault());
                // Rounding to pack multiples applies only for a whole-number pack quantity other
                // than 1.
                if (packQty != 1 && Math.Floor(packQty) == packQty)
                {
                    qty -= qty % packQty;
                }
                // A zero quantity (replenishment used up, or less than one pack) moves on to the
                // next replenishment.
                if (qty == 0)
                {
                    continue;
                }
                stockup.STOCKUP_QTY -= qty;
                rep.EXCESS_STOCKUP_QTY += qty;
                shipping_stockup_detail newStockup = GenerateStockup(skuPackService, hasLpnId, skuOwnerId, rep, stockup, qty);
                newStockups.Add(newStockup);
                // A used-up line advances the line index; the walk ends when no lines remain.
                if (stockup.STOCKUP_QTY == 0)
                {
                    stockupIndex++;
                    if (stockupIndex == stockups.Count)
                    {
                        break;
                    }
                }
                // A replenishment with quantity left is retried on the next line.
                if (rep.REP_CONFIRM_QTY.GetValueOrDefault() - rep.EXCESS_STOCKUP_QTY.GetValueOrDefault() > 0)
                {
                    repIndex--;
                }
            }
        }

        /// <summary>
        /// 按整箱标识生成备货明细
        /// </summary>
        private void GenerateFlcWholeCase(List<replenishment> replenishments, List<shipping_stockup_detail> newStockups, ISkuPackService skuPackService, bool hasLpnId, string skuOwnerId, List<wave_stockup_detail> wholeCaseStockups)
        {
            // Shared across groups: a replenishment passed over for one group is not tried again
            // for later groups.
            int repIndex = 0;
            foreach (var group in wholeCaseStockups.GroupBy(n => n.FCL_LOGO))
            {
                List<wave_stockup_detail> groupStockups = group.ToList();
                // A whole-case group is all or nothing, so its lines' total must fit in one
                // replenishment.
                decimal groupQty = groupStockups.Sum(n => n.STOCKUP_QTY.GetValueOrDefault());
                while (repIndex < replenishments.Count)
                {
                    replenishment rep = replenishments[repIndex];
                    // A replenishment with too little left is passed over for this and every later
                    // group.
                    if (rep.REP_CONFIRM_QTY.GetValueOrDefault() - rep.EXCESS_STOCKUP_QTY.GetValueOrDefault() < groupQty)
                    {
                        repIndex++;
                        continue;
                    }
                    rep.EXCESS_STOCKUP_QTY += groupQty;
                    foreach (wave_stockup_detail stockup in groupStockups)
                    {
                        shipping_stockup_detail newStockup = GenerateStockup(skuPackService, hasLpnId, skuOwnerId, rep, stockup, stockup.STOCKUP_QTY.GetValueOrDefault());
                        // Zeroed so TransferDetails deletes the wave line.
                        stockup.STOCKUP_QTY = 0;
                        newStockups.Add(newStockup);
                    }
                    // One replenishment serves the whole group.
                    break;
                }
                // Once replenishments run out, the remaining groups are left as they are. For
                // example, with 12 left and groups of 8 and 6, the first fits (4 left) and the
                // second ends the loop.
                if (repIndex == replenishments.Count)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// 根据补货与波次备货明细生成出库备货明细
        /// </summary>
        private shipping_stockup_detail GenerateStockup(ISkuPackService skuPackService, bool hasLpnId, string skuOwnerId, replenishment r, wave_stockup_detail waveDetail, decimal qty)
        {
            // The new order line starts as a mapped copy of the wave line, and its fields are then
            // overwritten.
            shipping_stockup_detail stockup = AutoMapperTool.Map<wave_stockup_detail, shipping_stockup_detail>(waveDetail);
            // The pack service must be initialised with the line's pack before GetPack and EAPack
            // are read.
            skuPackService.Init(stockup.PACK_ID);
            // Registering the order and setting its line lets GetLineId number the new line under
            // that order line.
            orderRelatedData.Register(stockup.SHIPPING_ORDER_ID);
            detailProcessor.SetProcessData(orderRelatedData.GetDetail(stockup.ORDER_LINE_ID.Value));
            stockup.STOCKUP_STATUS_SC = OrderStockupStatus.New;
            stockup.RELEASE_STATUS = "10";
            stockup.LINE_ID = detailProcessor.GetLineId();
            // Falls back to the line's own owner when the owner has no SKU owner.
            stockup.SKU_OWNER_ID = skuOwnerId ?? stockup.OWNER_ID;
            stockup.SKU_NAME = ownerInfo.GetSku(skuOwnerId ?? stockup.OWNER_ID, stockup.SKU_ID, false)?.SKU_NAME;
            // Unit and pack quantity come from the pack at the line's PACK_LEVEL.
            pack_detail pack = skuPackService.GetPack(stockup.PACK_LEVEL, true);
            stockup.UOM_ID = pack.UOM_ID;
            stockup.PACK_QTY = pack.PACK_QTY;
            stockup.EA_UOM_ID = skuPackService.EAPack.UOM_ID;
            // The stock sits where the replenishment put it, so its TO_LOC is used.
            stockup.LOC = r.TO_LOC;
            stockup.STOCKUP_QTY = qty;
            // The LPN is cleared unless the wave had LPN lines; in that case the replenishment's
            // TO_LPN_ID is used.
            stockup.LPN_ID = string.Empty;
            if (hasLpnId)
            {
                stockup.LPN_ID = r.TO_LPN_ID;
            }
            stockup.REPLACE_RATIO_QTY = 0;
            // Record fields are reset and then auto-filled, so the copy is saved as a new record.
            ModelExtensions.ResetRecordInfo<shipping_stockup_detail>(stockup);
            CommonMethod.AutoFillModelData<shipping_stockup_detail>(stockup, unity, true, true, null);
            return stockup;
        }

        /// <summary>
        /// 保存出库备货明细并删除已备完的波次备货明细
        /// </summary>
        protected void TransferDetails(List<wave_stockup_detail> details, List<shipping_stockup_detail> stockups)
        {
            // Only lines whose STOCKUP_QTY is exactly 0 are deleted; partly used lines stay with
            // their reduced quantity.
            List<wave_stockup_detail> completedDetails = details.Where(n => n.STOCKUP_QTY == 0).ToList();
            unitOfWork.Insert<shipping_stockup_detail>(stockups);
            unitOfWork.Delete<wave_stockup_detail>(completedDetails);
        }

        /// <summary>
        /// 超额备货数量达到确认数量的补货置为完成
        /// </summary>
        private void UpdateReplenishments(List<replenishment> replenishments)
        {
            foreach (replenishment rep in replenishments)
            {
                // Lifted comparison: if either quantity is null the test is false and the status
                // stays as it is.
                if (rep.EXCESS_STOCKUP_QTY >= rep.REP_CONFIRM_QTY)
                {
                    rep.EXCESS_STOCKUP_STATUS_SC = ReplenishmentExcessStockupStatus.Complete;
                }
            }
        }
        #endregion
    }
}

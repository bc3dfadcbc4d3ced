/*
 * Runs picking, or its cancellation, for a shipping order one order line at a time. A single
 * per-line detail processor is reconfigured for each line and then executed. Pick details set
 * through SetProcessData are grouped by order line, and only those lines are processed; with no
 * such data, the base line set is used. Each line's pick results and picked quantity are added to
 * shared state, and that state drives the BOM set-count updates, the order update and the OMS
 * message. SetProcessData, SetStockups and SetLotAttributes must be called before processing for
 * their data to take effect.
 */
using AutoMapper;
using GrpcServer;
using JalrenixCloudTms.Libs.Common.ResultModel;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Infrastructure.Core;
using Quantum.SnowFlake;
using SCM.Contract.WebWork;
using SCM.WMS5.Service.Common.Processor.OrderProcessor.Policy;
using SCM.WMS7.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.SearchDTO;
using SCM.WMS7.DTO.SearchDTO.ExProcedures;
using SCM.WMS7.Model.Dto;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Extensions;
using SCM.WMS7.Service.Common.Processor.WorkProcessor;
using SCM.WMS7.Service.Implement.EquipmentApi.Api;
using SCM.WMS7.Service.Implement.Implements;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    /// <summary>
    /// 拣货处理器
    /// </summary>
    public class PickProcessor : OutboundFlowAbstratorProcessor
    {
        /// <summary>
        /// One instance is shared by all order lines and is rebound per line through SetProcessData
        /// and the other setters before Exceute or Cancel runs, so its outputs must be read before
        /// the next line starts.
        /// </summary>
        private SCM.WMS7.Service.Common.Processor.PickProcessor detailProcessor;
        /// <summary>
        /// Pick details grouped by their order line. It is null when no process data was given or
        /// the list was empty, and ProcessDetails then falls back to the base lines.
        /// </summary>
        private Dictionary<shipping_order_detail, List<shipping_pick_detail>> processDataDic;
        /// <summary>
        /// Pick results per order line, each pick detail paired with its quantity; it feeds
        /// PickDetails, GetPickIds and UpdateBomInfo.
        /// </summary>
        private Dictionary<shipping_order_detail, Dictionary<shipping_pick_detail, decimal>> pickDetails =
            new Dictionary<shipping_order_detail, Dictionary<shipping_pick_detail, decimal>>();
        /// <summary>
        /// Optional explicit quantity per pick detail. When it is null, Processor passes the pick
        /// details without quantities.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> processDataQty;
        private decimal totalQty;
        /// <summary>
        /// Stockups keyed by order line id, with a null ORDER_LINE_ID stored under 0.
        /// </summary>
        private Dictionary<decimal, List<ShippingWaveStockupDTO>> releatedStockups;
        private Dictionary<decimal?, List<shipping_stockup_detail>> stockupDetails;
        private List<lot_attribute> lotAttrs;

        public PickProcessor(IWmsWorkContext unity) : base(unity)
        {
            detailProcessor = new SCM.WMS7.Service.Common.Processor.PickProcessor(unity);
        }

        public override int Step { get => OrderOptionStep.Pick; }

        /// <summary>
        /// 拣货明显
        /// </summary>
        public List<shipping_pick_detail> PickDetails
        {
            get
            {
                return pickDetails.SelectMany(n => n.Value.Keys).ToList();
            }
        }

        /// <summary>
        /// 设置lotAttr条件
        /// </summary>
        /// <param name="lotAttrs"></param>
        public void SetLotAttributes(List<lot_attribute> lotAttrs)
        {
            this.lotAttrs = lotAttrs;
        }

        protected override void Reset()
        {
            base.Reset();
            // A new dictionary and SplitPickedIds stop results from an earlier run being mixed in,
            // and stop Add calls from failing on keys left by that run.
            this.pickDetails = new Dictionary<shipping_order_detail, Dictionary<shipping_pick_detail, decimal>>();
            this.totalQty = 0;
            this.SplitPickedIds = new Dictionary<string, string>();
        }

        protected override void SetDetailProcessInventoryExecuteType(InventoryExecuteType inventoryExecuteType)
        {
            // FrozonAndOccupy becomes Frozon for the line-level processor; every other type is
            // passed through unchanged.
            if (inventoryExecuteType == InventoryExecuteType.FrozonAndOccupy)
                this.detailProcessor.InventoryExecuteType = InventoryExecuteType.Frozon;
            else
                this.detailProcessor.InventoryExecuteType = inventoryExecuteType;
        }

        /// <summary>
        /// 设置处理数据集
        /// </summary>
        /// <param name="processData"></param>
        public void SetProcessData(List<shipping_pick_detail> processData)
        {
            // A null or empty list gives a null dictionary, which makes the whole order's base
            // lines the ones processed.
            this.processDataDic = GenerateProcessData(processData);
        }

        /// <summary>
        /// 是否更新预配信息
        /// </summary>
        /// <param name="IsUpdateWave"></param>
        public void IsUpdateWave(bool IsUpdateWave)
        {
            this.detailProcessor.UpdateWave = IsUpdateWave;
        }

        /// <summary>
        /// 是否更新订单信息
        /// </summary>
        /// <param name="_isUpdateOrder"></param>
        public void SetIsUpdateOrder(bool _isUpdateOrder)
        {
            this.IsUpdateOrder = _isUpdateOrder;
        }


        /// <summary>
        /// 设置指定待处理数量的处理集
        /// </summary>
        /// <param name="processData"></param>
        public void SetProcessData(Dictionary<shipping_pick_detail, decimal> processData)
        {
            // The keys become the process data, and the values later override per-detail
            // quantities.
            this.processDataQty = processData;

            this.SetProcessData(this.processDataQty.Keys.ToList());
        }


        public bool IsUpdateOrder = false;

        protected override List<shipping_order_detail> ProcessDetails
        {
            get
            {
                // With process data, only order lines that have matching pick details are
                // processed.
                if (this.processDataDic != null)
                    return this.processDataDic.Keys.ToList();
                return base.ProcessDetails;
            }
        }

        protected override void Processor()
        {
            this.CheckExist();

            this.CheckShippingOrderStatus();

            // The null-conditional passes null when there is no process data, and CheckPickInvs
            // then returns at once.
            this.CheckPickInvs(this.processDataDic?.SelectMany(a => a.Value).ToList());

            this.detailProcessor.SetRelatedData(relatedData);

            foreach (var detail in ProcessDetails)
            {
                this.detailProcessor.SetProcessData(
                    detail,
                    true,
                    IsUpdateOrder,
                    Order, IsAutoCommit);

                #region [处理集]

                if (this.processDataDic != null)
                {
                    if (!this.processDataDic.ContainsKey(detail)) continue;
                    // Each pick detail's quantity is its processDataQty value if present, else
                    // ALLOCATED_QTY, else 0; for example, an unlisted detail with ALLOCATED_QTY 5
                    // is picked as 5.
                    if (this.processDataQty != null)
                        this.detailProcessor.SetPickDetails(
                            this.processDataDic[detail].ToDictionary(
                                n => n, n => this.processDataQty.ContainsKey(n) ? this.processDataQty[n] : n.ALLOCATED_QTY ?? 0));
                    else
                        this.detailProcessor.SetPickDetails(this.processDataDic[detail]);
                }
                #endregion

                #region [关联数据]

                // SKU and SKU rule are looked up from the line's SKU_ID, and the order-wide
                // details, processes and equipment are shared by every line.
                this.detailProcessor.SetProcessRelatedData(
                    null,  // 库存查询条件集
                    null, // 拣货信息="OWNER_ID-SKU_ID-LOT-UOM-ZONE-LOC-LPN_ID-CASE_ID"
                    null, // 单据明细="LINE_ID"
                    null, // 单据序列(逻辑数据)
                    this.Owner, GetSku(detail.SKU_ID), GetSkuRule(detail.SKU_ID),
                    this.AllDetails,
                    this.OrderProcess, this.AllProcess,
                    this.EquipmentDetails, null, null
                    );
                #endregion

                // Registered stockups for this line set HasStockup and are passed on, together
                // with the line's stockup details (or an empty list) when details were supplied;
                // otherwise HasStockup is true only if StockupDetails has any entry.
                if (releatedStockups != null && releatedStockups.ContainsKey(detail.LINE_ID))
                {
                    this.detailProcessor.HasStockup = true;
                    this.detailProcessor.SetStockup(this.releatedStockups[detail.LINE_ID]);

                    if (stockupDetails != null)
                        this.detailProcessor.SetStockupDetails(
                            this.stockupDetails.ContainsKey(detail.LINE_ID) ? this.stockupDetails[detail.LINE_ID] : new List<shipping_stockup_detail>());
                }
                else
                    this.detailProcessor.HasStockup = this.StockupDetails.Count > 0;
                // LotAttrs prefers attributes set through SetLotAttributes.
                this.detailProcessor.SetLotAttributes(this.LotAttrs);

                if (aiqc != null)
                {
                    this.detailProcessor.SetOptions(aiqc);
                }

                this.detailProcessor.Exceute();
                // Split ids are copied right after execution, before the next line overwrites the
                // detail processor's state.
                RecordSplitPickIds();

                // Dictionary.Add throws if the same order detail is processed twice in one run.
                this.pickDetails.Add(detail, this.detailProcessor.PickInfos);

                // Each pick's picked quantity comes from GetDetailPickedQty applied to the pick
                // detail and its quantity, and these are summed into the order total.
                this.totalQty += this.detailProcessor.PickInfos.Sum(n => n.Key.GetDetailPickedQty(n.Value));

                // Must follow the Add above, since UpdateBomInfo reads pickDetails[detail].
                UpdateBomInfo(detail);
            }
        }

        /// <summary>
        /// Converts this line's picked units per LPN into BOM set counts and moves them between the
        /// allocated, stockup and picked set quantities of the matching LpnBomDatas rows. Example:
        /// 12 units on an LPN with BOM_QTY 4 gives 3 sets; when IsForward is false, allocated 5
        /// becomes 2, stockup 2 becomes 0 (floored), and picked 0 becomes 3.
        /// </summary>
        private void UpdateBomInfo(shipping_order_detail detail)
        {
            if (string.IsNullOrWhiteSpace(detail.BOM_SKU))
            {
                return;
            }
            // Lines whose SKU is not a component of their BOM_SKU are left alone.
            if (!BomMainDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.COMPONENT_SKU_ID == detail.SKU_ID))
            {
                return;
            }
            var bom_detail = BomMainDetails.First(f => f.BOM_ID == detail.BOM_SKU && f.COMPONENT_SKU_ID == detail.SKU_ID);
            // Picks with no LPN are skipped, and picked quantities are summed per LPN.
            var lpnQtyDic = this.pickDetails[detail]
                     .Where(w => !CommonMethod.CheckIsNull(w.Key.LPN_ID)).GroupBy(k => k.Key.LPN_ID)
                     .ToDictionary(k => k.Key, v => v.Sum(s => s.Key.GetDetailPickedQty(s.Value)));

            foreach (var lpnBom in LpnBomDatas.Where(w => w.BOM_ID == detail.BOM_SKU && lpnQtyDic.Keys.Contains(w.LPN_ID)).ToList())
            {
                var cQty = lpnQtyDic[lpnBom.LPN_ID] / bom_detail.BOM_QTY;
                if (!IsForward)
                {
                    lpnBom.ALLOCATED_SET_QTY = lpnBom.ALLOCATED_SET_QTY - cQty;
                    // Each subtraction is floored at zero so set counts never go negative.
                    if (lpnBom.ALLOCATED_SET_QTY < 0)
                    {
                        lpnBom.ALLOCATED_SET_QTY = 0;
                    }
                    lpnBom.STOCKUP_SET_QTY = lpnBom.STOCKUP_SET_QTY - cQty;
                    if (lpnBom.STOCKUP_SET_QTY < 0)
                    {
                        lpnBom.STOCKUP_SET_QTY = 0;
                    }
                    lpnBom.PICKED_SET_QTY = lpnBom.PICKED_SET_QTY + cQty;
                }
                else
                {
                    lpnBom.ALLOCATED_SET_QTY = lpnBom.ALLOCATED_SET_QTY + cQty;
                    lpnBom.STOCKUP_SET_QTY = lpnBom.STOCKUP_SET_QTY + cQty;
                    lpnBom.PICKED_SET_QTY = lpnBom.PICKED_SET_QTY - cQty;
                    if (lpnBom.PICKED_SET_QTY < 0)
                    {
                        lpnBom.PICKED_SET_QTY = 0;
                    }
                }
            }
        }

        private void RecordSplitPickIds()
        {
            if (this.detailProcessor.SplitPickedIds != null)
            {
                foreach (var spitInfo in this.detailProcessor.SplitPickedIds)
                {
                    // Add throws if two lines report the same original key.
                    this.SplitPickedIds.Add(spitInfo.Key, spitInfo.Value);
                }
            }
        }

        /// <summary>
        /// Groups pick details by ORDER_LINE_ID and pairs each group with its order detail. Groups
        /// with no matching detail are dropped, and a null or empty input returns null.
        /// </summary>
        private Dictionary<shipping_order_detail, List<shipping_pick_detail>> GenerateProcessData(List<shipping_pick_detail> processData)
        {
            Dictionary<shipping_order_detail, List<shipping_pick_detail>> dic = null;
            if (processData != null && processData.Count > 0)
            {
                var groupDetails = processData.GroupBy(n => n.ORDER_LINE_ID);
                dic = new Dictionary<shipping_order_detail, List<shipping_pick_detail>>();
                // Only the first pick detail's SHIPPING_ORDER_ID is used to load details, and null
                // line ids are sent as 0.
                var details = GetDetails(groupDetails.Select(n => n.Key.GetValueOrDefault()).ToArray(), processData.First().SHIPPING_ORDER_ID);
                foreach (var group in groupDetails)
                {
                    var detail = details.FirstOrDefault(n => n.LINE_ID == group.Key);
                    if (detail != null) dic.Add(detail, group.ToList());
                }
            }
            return dic;
        }

        protected override void CancelProcessor()
        {
            // Options and related data are applied once, before the loop, and are not rebound per
            // line.
            if (this.aiqc != null)
            {
                this.detailProcessor.SetOptions(this.aiqc);
            }
            this.detailProcessor.SetRelatedData(relatedData);
            // Without this option, HasStockup keeps whatever value the detail processor already
            // holds.
            if (this.Options.IsIgnoreHasStockup)
            {
                this.detailProcessor.HasStockup = false;
            }

            foreach (var detail in this.ProcessDetails)
            {
                detailProcessor.SetProcessData(
                    detail,
                    true,
                    IsUpdateOrder,
                    Order, IsAutoCommit);

                if (this.detailProcessor.HasStockup)
                {
                    // Only stockup records of this line are handed over for reversal.
                    this.detailProcessor.SetStockuped(this.StockupDetails.Where(w => w.ORDER_LINE_ID == detail.LINE_ID).ToList());
                }

                #region [处理集]

                // Unlike Processor, the fallback quantity here is PICKED_QTY, not ALLOCATED_QTY.
                if (this.processDataQty != null)
                    this.detailProcessor.SetPickDetails(
                        this.processDataDic[detail].ToDictionary(
                            n => n,
                            n => this.processDataQty.ContainsKey(n)
                                ? this.processDataQty[n]
                                : n.PICKED_QTY ?? 0));

                #endregion

                // Indexes processDataDic directly, so cancellation needs process data containing
                // every processed line.
                this.detailProcessor.Cancel(this.processDataDic[detail]);

                this.pickDetails.Add(detail, this.detailProcessor.PickInfos);

                // Here the total sums the raw quantities, not GetDetailPickedQty.
                this.totalQty += this.detailProcessor.PickInfos.Sum(n => n.Value);

                UpdateBomInfo(detail);
            }
        }

        /// <summary>
        /// 更新订单数据信息
        /// </summary>
        protected override void UpdateOrderInfo()
        {
            this.detailProcessor.SkipStep = this.SkipStep;
            // The order is updated with the total accumulated over all lines, or with the value
            // set by ResetToUpdateOrder.
            this.detailProcessor.UpdateOrderInfo(this.totalQty);

            // The OMS message is sent here when Options is null or sequencing is off; otherwise
            // SaveOtherInfo sends it, so only one of the two sends it for a given option state.
            if (this.Options == null || !this.Options.IsSendMessageEnableSequence)
            {
                this.detailProcessor.SendMessageToOMS();
            }
        }

        protected override void SaveOtherInfo()
        {
            if (this.Options != null && this.Options.IsSendMessageEnableSequence)
            {
                this.detailProcessor.SendMessageToOMS();
            }
        }

        /// <summary>
        /// 拣货单号集
        /// </summary>
        /// <returns></returns>
        public List<string> GetPickIds()
        {
            return this.pickDetails.SelectMany(n => n.Value.Keys).Select(n => n.PICK_ID).ToList();
        }

        /// <summary>
        /// 设置关联补货单
        /// </summary>
        /// <param name="stockups"></param>
        public void SetStockups(List<ShippingWaveStockupDTO> stockups, List<shipping_stockup_detail> stockupDetails = null)
        {
            // Stockup details are replaced only when supplied; otherwise earlier ones stay.
            this.releatedStockups = stockups.GroupBy(n => n.ORDER_LINE_ID.GetValueOrDefault())
                .ToDictionary(n => n.Key, n => n.ToList());
            if (stockupDetails != null)
            {
                this.stockupDetails = stockupDetails.GroupBy(n => n.ORDER_LINE_ID)
                .ToDictionary(n => n.Key, n => n.ToList());
            }
        }

        public override IOutboundFlowProcessor DisabledAutoCommit()
        {
            this.detailProcessor.SetIsAutoCommit(false);

            // The detail processor stops committing on its own and is wrapped in a unit of work
            // before the base disables auto commit.
            this.detailProcessor.EnableUnitOfWorkWrap();
            return base.DisabledAutoCommit();
        }

        public decimal TotalPickedQty
        {
            get
            {
                return this.totalQty;
            }
        }

        /// <summary>
        /// 记录已分配过的库存
        /// key-原始批次号 value-新批次号
        /// </summary>
        public Dictionary<string, string> SplitPickedIds { get; private set; }

        public override void ResetToUpdateOrder(decimal totalQty, bool isRefreshOrder = false)
        {
            base.ResetToUpdateOrder(totalQty, isRefreshOrder);
            // The given total replaces the accumulated one after the base reset.
            this.totalQty = totalQty;
        }

        /// <summary>
        /// Applies only when the order's wave template uses excess-inventory allocation. Picks are
        /// grouped by lot, location, LPN and case, and each group's allocated sum must not exceed
        /// the allocated sum of inventory with the same key. Example: picks totalling 10 against
        /// inventory allocated 8 throw, and the message depends on whether an open replenishment
        /// exists for that owner, SKU and location.
        /// </summary>
        public void CheckPickInvs(List<shipping_pick_detail> pickDetails)
        {
            if (pickDetails == null || pickDetails.Count == 0)
                return;

            //查看是否强制拣货
            string orderId = pickDetails.First().SHIPPING_ORDER_ID;
            bool isExcessAllocate = IsExcessAllocate(orderId);
            if (!isExcessAllocate)
                return;

            Dictionary<string, List<shipping_pick_detail>> pickDetailList = pickDetails.GroupBy(n => CommonMethod.GenerateUniqueKey(n.LOT, n.LOC, n.LPN_ID, n.CASE_ID)).ToDictionary(n => n.Key, n => n.ToList());
            Dictionary<string, List<vinventory>> invList = GetInvs(pickDetails).GroupBy(n => CommonMethod.GenerateUniqueKey(n.LOT, n.LOC, n.LPN_ID, n.CASE_ID)).ToDictionary(n => n.Key, n => n.ToList());
            Dictionary<string, List<replenishment>> replenishmentList = GetReshipments(pickDetails).GroupBy(n => CommonMethod.GenerateUniqueKey(n.OWNER_ID, n.SKU_ID, n.TO_LOC)).ToDictionary(n => n.Key, n => n.ToList());

            foreach (KeyValuePair<string, List<shipping_pick_detail>> item in pickDetailList)
            {
                // A key with no inventory at all also falls through to the exception.
                if (invList.Count > 0 && invList.ContainsKey(item.Key) && item.Value.Sum(a => a.ALLOCATED_QTY) <= invList[item.Key].Sum(a => a.ALLOCATED_QTY))
                    continue;

                shipping_pick_detail pickDetail = item.Value.First();
                // This key matches the replenishment key built from OWNER_ID, SKU_ID and TO_LOC.
                string key = CommonMethod.GenerateUniqueKey(pickDetail.OWNER_ID, pickDetail.SKU_ID, pickDetail.LOC);
                if (replenishmentList.Count > 0 && replenishmentList.ContainsKey(key) && replenishmentList[key].Any())
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("存在补货任务未完成，请检查"));
                else
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("库存不足，请核对"));
            }
        }

        /// <summary>
        /// 拣货库位上未完成的补货任务(同货品)
        /// </summary>
        private List<replenishment> GetReshipments(List<shipping_pick_detail> pickDetails)
        {
            var locs = pickDetails.Select(p => p.LOC).Distinct().ToList();
            var skuIds = pickDetails.Select(p => p.SKU_ID).Distinct().ToList();
            var completedStatus = new[] { ReplenishmentStatus.Conmplete.ToString(), ReplenishmentStatus.Closed.ToString() };
            // Returns replenishments into the pick locations for the pick SKUs that are neither
            // complete nor closed.
            return repo.GetQueryableByQuery<replenishment>(n => locs.Contains(n.TO_LOC) && skuIds.Contains(n.SKU_ID) && !completedStatus.Contains(n.REPLENISHMENT_STATUS_SC), false).ToList();
        }

        private List<vinventory> GetInvs(List<shipping_pick_detail> pickDetails)
        {
            // Each In filter lists values for one column on its own, so rows can mix values from
            // different picks; CheckPickInvs then matches exact combinations by key.
            List<ConditionItem> dconditions = new List<ConditionItem>(6);

            dconditions.Add(new ConditionItem("LOC", QueryMethod.In, pickDetails.Select(p => p.LOC).Distinct().ToList()));
            dconditions.Add(new ConditionItem("LPN_ID", QueryMethod.In, pickDetails.Select(p => p.LPN_ID).Distinct().ToList()));
            dconditions.Add(new ConditionItem("LOT", QueryMethod.In, pickDetails.Select(p => p.LOT).Distinct().ToList()));
            dconditions.Add(new ConditionItem("CASE_ID", QueryMethod.In, pickDetails.Select(p => p.CASE_ID).Distinct().ToList()));
            dconditions.Add(new ConditionItem("ALLOCATED_QTY", QueryMethod.NotEquals, 0));

            var parameters = CommonMethod.BuildSearchParameters(1000, dconditions.ToArray());
            return repo.GetByPage<vinventory>(parameters).ToList();
        }

        /// <summary>
        /// Walks order, then wave, then wave template, returning false as soon as a wave id,
        /// template id or template is missing; it returns true only when
        /// REPLENISHMENT_ALLOCATE_MODE equals the AllocateExcessInvs code.
        /// </summary>
        private bool IsExcessAllocate(string orderId)
        {
            bool isExcessAllocate = false;

            //订单信息
            relatedData.Register(orderId);
            if (string.IsNullOrEmpty(Order?.WAVE_ID))
                return isExcessAllocate;

            //波次信息
            waveRelatedData.Register(Order.WAVE_ID);
            wave waveModel = waveRelatedData.GetOrder();
            if (string.IsNullOrEmpty(waveModel?.WAVE_TEMPLATE_ID))
                return isExcessAllocate;

            //模板信息
            waveTemplateData.Register(waveModel.WAVE_TEMPLATE_ID);
            wave_template waveTemplate = waveTemplateData.GetWaveTemplate();
            if (waveTemplate?.REPLENISHMENT_ALLOCATE_MODE != ReplenishmentAllocateMode.AllocateExcessInvs.Code())
                return isExcessAllocate;

            return true;
        }

        protected override List<lot_attribute> LotAttrs
        {
            get
            {
                // Falls back to the base attributes when none were set.
                return this.lotAttrs ?? base.LotAttrs;
            }
        }
    }
}

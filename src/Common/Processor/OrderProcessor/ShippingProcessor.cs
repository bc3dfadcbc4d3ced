/*
 * Runs the shipping step of an outbound order flow. Pick details, or shipment histories when
 * cancelling, are grouped by order line and matched to their order lines. Each line is then
 * handed, in SKU order, to a line-level shipping processor that does the inventory work and
 * reports the picks and histories it handled. Those results build up pickDetails, histories and
 * the running total aiqd, which later feed the order header update, data-default rules, event logs
 * and after-shipping work. Work data set by the caller through SetProcessData or
 * SetCancelProcessData survives one Reset; otherwise suitable picks are loaded from the related
 * data. Transaction ids come from a shared pool when SetOrderInvIds was called, and otherwise from
 * the next-number generator.
 */
using SCM.WMS7.DTO.Image;
using SCM.WMS7.Service.Tools;
using System;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Tools;
using System.Collections.Concurrent;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.NextNumGen;
using System.Collections.Generic;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    public class ShippingProcessor : OutboundFlowAbstratorProcessor
    {
        public ShippingProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            this.shippingOrderProcessService = unity.Resolve<Service.Outbound.IShippingOrderProcessService>();
            this._nextNumGenProvide = unity.Resolve<NextNumGenProvide>();
            // The line-level worker is the ShippingProcessor class of the parent namespace, not
            // this class; shipping, flag, cancel and header-update work is all delegated to it.
            detailProcessor = new SCM.WMS7.Service.Common.Processor.ShippingProcessor(unity);
        }

        Service.Outbound.IShippingOrderProcessService shippingOrderProcessService;

        SCM.WMS7.Service.Common.Processor.ShippingProcessor detailProcessor;

        /// <summary>
        /// Caller-given quantity per pick, keyed by order line id, with a null line id stored under
        /// 0. When a line has an entry, it is handed to the detail processor before that line runs.
        /// </summary>
        Dictionary<decimal, Dictionary<shipping_pick_detail, decimal>> processPickDataDic;

        /// <summary>
        /// Set when the caller supplies work data, so that the next Reset keeps processDataDic,
        /// processPickDataDic and processCancelDataDic. Reset then clears the flag, so the data
        /// survives only one reset.
        /// </summary>
        bool isSetProcessData;

        public void NewWholeShipped()
        {
            // Passes null and three false values to the detail processor's SetPara. SetLoadShip
            // makes the same call with its load flag as the second argument.
            detailProcessor.SetPara(null, false, false, false);
        }

        /// <summary>
        /// Starts the processor afresh on the order (Init: state reset, order registered).
        /// </summary>
        public void NewReInit(string shippingOrderId)
        {
            Init(shippingOrderId);
        }

        /// <summary>
        /// Ships the registered order's picked lines (the step's Processor, without the header
        /// update and commit, which the caller does).
        /// </summary>
        public void NewProcessData()
        {
            Processor();
        }

        /// <summary>
        /// Ships the given order's picked lines: its data is set on the related data, at most
        /// maxCount picks with picked quantity are taken, then the step's Processor runs (the
        /// caller updates the header and commits).
        /// </summary>
        public void NewProcessData(shipping_order order, List<shipping_order_detail> details, List<shipping_pick_detail> picks, int maxCount, List<shipping_process_list> processes)
        {
            // The related data is pointed at the given order, lines and process list, while its
            // current order process is kept.
            relatedData.SetData(order, relatedData.GetOrderProcess(), processes, details);
            // Picks whose PICKED_QTY is null or not above 0 are dropped before the cap. For
            // example, with maxCount 2 and picks of 0, 3, 5 and 4, only the picks of 3 and 5 are
            // processed. Setting the data here marks it as caller-supplied.
            SetProcessData(picks.Where(n => n.PICKED_QTY > 0).Take(maxCount).ToList());
            Processor();
        }

        /// <summary>
        /// The quantity the run shipped.
        /// </summary>
        public decimal GetTotalQty()
        {
            return TotalShippedQty;
        }

        /// <summary>
        /// Whether the order belongs to a wave whose status is to be updated, with that wave's id.
        /// </summary>
        public bool IsUpdateWaveId(out string waveId)
        {
            // The null-conditional read gives a null wave id, and so false, when no order is
            // registered.
            waveId = Order?.WAVE_ID;
            return !string.IsNullOrEmpty(waveId);
        }
        public void NewLastestWholeShipped()
        {
            detailProcessor.SetPara(null, false, false, false);
            // Sets the same parameters as NewWholeShipped, and also makes the detail processor
            // wrap its work in a unit of work.
            detailProcessor.EnableUnitOfWorkWrap();
        }

        public decimal TotalShippedQty
        {
            get
            {
                // aiqd is the quantity total of the current run. Reset zeroes it, each processed
                // line adds to it, and ResetToUpdateOrder can overwrite it.
                return aiqd;
            }
        }
        /// <summary>
        /// ProcessorAfterFlag uses this value, as text, to select the picks flagged for this step.
        /// </summary>
        public override int Step
        {
            get
            {
                return OrderOptionStep.Shipping;
            }
        }

        /// <summary>
        /// Exposes the line-level worker to the base flow.
        /// </summary>
        protected override OutboundProcessor DetailProcessor
        {
            get
            {
                return detailProcessor;
            }
        }

        /// <summary>
        /// Picks to ship, grouped under the order line they belong to; built by
        /// GenerateProcessData.
        /// </summary>
        Dictionary<shipping_order_detail, List<shipping_pick_detail>> processDataDic;
        /// <summary>
        /// Keys of the latest work dictionary, sorted by SKU id. Every loop walks this list, so
        /// lines run in SKU order and only lines matched to an order detail are visited. Both
        /// generators overwrite it, so it follows whichever dictionary was built last.
        /// </summary>
        List<shipping_order_detail> processDicKeyOrderBySku;

        public bool IsShipedOnly
        {
            get
            {
                return isShipedOnly;
            }
            set
            {
                isShipedOnly = value;
            }
        }

        /// <summary>
        /// For each processed order line, the picks the detail processor reported and the quantity
        /// it recorded for each. Reset renews it, and adding the same line twice in one run throws,
        /// as Dictionary.Add does.
        /// </summary>
        Dictionary<shipping_order_detail, Dictionary<shipping_pick_detail, decimal>> pickDetails;

        NextNumGenProvide _nextNumGenProvide;

        /// <summary>
        /// 是否直接更新订单数量
        /// </summary>
        bool updateOrderQtyDirectly;

        public List<shipping_pick_detail> PickDetails
        {
            get
            {
                // Flattens the picks of every processed line into one list; the per-pick
                // quantities are dropped.
                return pickDetails.SelectMany(n => n.Value.Keys).ToList();
            }
        }

        /// <summary>
        /// Shared pool of pre-generated inventory transaction ids. Each line takes at most one id
        /// per pick, and when the pool runs dry the line simply gets fewer ids.
        /// </summary>
        IProducerConsumerCollection<string> orderInvIds;

        List<shipping_detail_history> histories;

        public List<shipping_detail_history> Data
        {
            get
            {
                // Unlike Histories, this property never returns null.
                return histories ?? new List<shipping_detail_history>();
            }
        }

        public List<shipping_detail_history> Histories
        {
            get
            {
                return histories;
            }
            private set
            {
                histories = value;
            }
        }

        bool isShipedOnly;

        protected override void Reset()
        {
            base.Reset();
            // Work data is cleared only when the caller did not set it since the last reset.
            if (!isSetProcessData)
            {
                processDataDic = null;
                processPickDataDic = null;
                processCancelDataDic = null;
            }
            isSetProcessData = false;
            // Per-run results start empty each time: the picks per line, the shipped total and the
            // histories.
            pickDetails = new Dictionary<shipping_order_detail, Dictionary<shipping_pick_detail, decimal>>();
            aiqd = default(decimal);
            histories = new List<shipping_detail_history>();
        }


        protected override void SetDetailProcessInventoryExecuteType(InventoryExecuteType inventoryExecuteType)
        {
            // The passed execute type is ignored; the detail processor is always set to update
            // on-hand inventory.
            detailProcessor.InventoryExecuteType = InventoryExecuteType.UpdateOnHand;
        }

        public void SetLoadShip(bool isLoadShip)
        {
            detailProcessor.SetPara(null, isLoadShip, false, false);
        }

        public void SetProcessData(List<shipping_pick_detail> processData)
        {
            isSetProcessData = true;
            processDataDic = GenerateProcessData(processData);
        }

        public void SetProcessData(Dictionary<shipping_pick_detail, decimal> processData)
        {
            isSetProcessData = true;
            // Picks are grouped by order line id, with a null id stored under 0, so the caller's
            // per-pick quantities can be given to the detail processor line by line. The same
            // picks also build the work dictionary.
            processPickDataDic = processData.GroupBy(n => n.Key.ORDER_LINE_ID).ToDictionary(n => n.Key ?? 0, n => n.ToDictionary(m => m.Key, m => m.Value));
            processDataDic = GenerateProcessData(processData.Keys.ToList());
        }

        public void SetUpdateOrderQtyDirectly(bool updateOrderQtyDirectly)
        {
            this.updateOrderQtyDirectly = updateOrderQtyDirectly;
        }

        protected override void CheckShippingOrderStatus()
        {
            base.CheckShippingOrderStatus();
            // The picked-quantity check runs only for ship-only runs that neither ignore status
            // nor run in the cancel direction (IsForward true). In that case an order whose
            // TOTAL_PICKED_QTY is 0 or less is refused.
            if (!IsProcessIgnoreStatus && isShipedOnly && !IsForward)
            {
                if (Order.TOTAL_PICKED_QTY <= 0)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Processor_OrderProcessor_000003"));
                }
            }
        }

        protected override void Processor()
        {
            // The order-level shipping service is called first, before the options, existence and
            // status checks run.
            shippingOrderProcessService.Shipping(Order);
            detailProcessor.SetOwnerData(ownerData);
            detailProcessor.SetRelatedData(relatedData);
            // Per-detail state left from an earlier order is cleared before the options are
            // applied.
            detailProcessor.ResetAllDetailInfo();
            if (aiqc != null)
            {
                // SerialProcess throws a business exception, so a serial-number order stops here
                // before anything is shipped.
                if (aiqc.IsSerialShippingOrder)
                {
                    SerialProcess();
                }
                detailProcessor.SetOptions(aiqc);
            }
            CheckExist();
            CheckShippingOrderStatus();

            // Without caller data, picks in Picked, PartOrderLoading, OrderLoading or Reviewed
            // status are taken. If none qualify, the result is null and the run ends without
            // shipping or touching the whole-order state.
            if (processDataDic == null)
            {
                processDataDic = GenerateProcessData(relatedData.GetPicks().Where(n => new[] { OrderStatus.Picked, OrderStatus.PartOrderLoading, OrderStatus.OrderLoading, OrderStatus.Reviewed }.Contains(n.ORDER_STATUS_SC)).ToList());
            }
            if (processDataDic == null)
            {
                return;
            }
            histories = new List<shipping_detail_history>();
            if (aiqc != null)
            {
                detailProcessor.SetOptions(aiqc);
            }
            try
            {
                foreach (var detail in processDicKeyOrderBySku)
                {
                    var detailOrder = detail;
                    var processData = processDataDic[detail];
                    detailProcessor.SetProcessData(detailOrder, true, false, Order, IsAutoCommit);
                    List<string> generateSeq = null;
                    // One transaction id per pick on the line: taken from the shared pool when it
                    // is set, otherwise freshly generated. For example, a line with 3 picks asks
                    // for 3 INV_TRANS numbers.
                    if (orderInvIds != null)
                    {
                        generateSeq = new List<string>();
                        for (int i = 0; i < processData.Count; i++)
                        {
                            string nipd = null;
                            if (orderInvIds.TryTake(out nipd))
                            {
                                generateSeq.Add(nipd);
                            }
                        }
                    }
                    else
                    {
                        generateSeq = _nextNumGenProvide.GetNextNum(NextNumGenService.INV_TRANS, processData.Count);
                    }
                    // Lot attributes are loaded only for the distinct lots among this line's
                    // picks.
                    detailProcessor.SetProcessRelatedData(GetUdf(), GetParter(), GetTransport(), null, Owner, GetSku(detailOrder.SKU_ID),
                        GetSkuRule(detailOrder.SKU_ID), GetLotAttributes(processData.Select(p => p.LOT).Distinct().ToList()),
                        null, AllDetails, OrderProcess, AllProcess, generateSeq);
                    // Caller quantities per pick are passed only for lines that have them; for
                    // other lines none are set here.
                    if (processPickDataDic != null && processPickDataDic.ContainsKey(detailOrder.LINE_ID))
                    {
                        detailProcessor.SetPickDetails(processPickDataDic[detailOrder.LINE_ID]);
                    }
                    detailProcessor.SetRelatedData(relatedData);
                    detailProcessor.Exceute(processData);
                    // The line's results are copied out right after Exceute: its picks with
                    // quantities go into pickDetails and its histories into histories.
                    pickDetails.Add(detailOrder, detailProcessor.PickInfos);
                    histories.AddRange(detailProcessor.Data);
                    // Each pick's shipped amount comes from GetDetailQty over its recorded
                    // quantity. The flag-only and after-flag paths instead add the recorded
                    // quantities directly.
                    aiqd += detailProcessor.PickInfos.Sum(n => n.Key.GetDetailQty(n.Value));

                    // Runs after pickDetails holds this line, which UpdateBomInfo reads on the
                    // shipping path.
                    UpdateBomInfo(detailOrder);
                }
                // Once every line succeeds, the whole order is saved and the data-default rules
                // run on the collected histories. Any exception resets the detail processor's
                // whole-order state and is rethrown unchanged.
                detailProcessor.SaveWholeOrder(true);
                SetDataDefaultOrderDetailHistory();
            }
            catch (Exception)
            {
                detailProcessor.ResetWholeOrder(true);
                throw;
            }

        }

        private void SerialProcess()
        {
            throw new BusinessException(C.R("暂不支持序列号发货"));
        }

        /// <summary>
        /// Keeps LPN BOM set counts in step with shipping. When shipping (IsForward false), the
        /// counts drop by the sets shipped from each LPN. When cancelling, they rise by the sets in
        /// the cancelled histories.
        /// </summary>
        private void UpdateBomInfo(shipping_order_detail detail, List<shipping_detail_history> cancelDatas = null)
        {
            // Lines without a BOM SKU, or whose SKU is not a component of that BOM in
            // BomMainDetails, are left alone.
            if (string.IsNullOrWhiteSpace(detail.BOM_SKU))
            {
                return;
            }
            if (!BomMainDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.COMPONENT_SKU_ID == detail.SKU_ID))
            {
                return;
            }
            var mainBomDetail = BomMainDetails.First(f => f.BOM_ID == detail.BOM_SKU && f.COMPONENT_SKU_ID == detail.SKU_ID);
            var lpnQtyDic = new Dictionary<string, decimal>();
            if (!IsForward)
            {
                // Shipping case: picked quantity per LPN, from GetDetailPickedQty over the
                // quantity the detail processor recorded; picks without an LPN are skipped.
                lpnQtyDic = pickDetails[detail].Where(w => !w.Key.LPN_ID.CheckIsNull()).GroupBy(g => g.Key.LPN_ID).ToDictionary(k => k.Key, v => v.Sum(s => s.Key.GetDetailPickedQty(s.Value)));
            }
            else if (cancelDatas != null)
            {
                // Cancel case: shipped quantity per LPN from the histories, with null counted as
                // 0. Without histories the dictionary stays empty and nothing changes.
                lpnQtyDic = cancelDatas.Where(w => !w.LPN_ID.CheckIsNull()).GroupBy(g => g.LPN_ID)
                    .ToDictionary(k => k.Key, v => v.Sum(s => s.SHIPPED_QTY ?? 0));
            }

            var lpnBomDatas = LpnBomDatas.Where(w => w.BOM_ID == detail.BOM_SKU && lpnQtyDic.Keys.Contains(w.LPN_ID)).ToList();

            if (!IsForward)
            {
                foreach (var bomData in lpnBomDatas)
                {
                    // Quantity becomes sets by dividing by the component's BOM_QTY. For example,
                    // 12 units with BOM_QTY 4 make 3 sets, so both counts drop by 3, and neither
                    // goes below 0.
                    var number = lpnQtyDic[bomData.LPN_ID] / mainBomDetail.BOM_QTY;
                    bomData.PICKED_SET_QTY -= number;
                    if (bomData.PICKED_SET_QTY < 0)
                    {
                        bomData.PICKED_SET_QTY = 0;
                    }
                    bomData.COMPLETE_SET_QTY -= number;
                    if (bomData.COMPLETE_SET_QTY < 0)
                    {
                        bomData.COMPLETE_SET_QTY = 0;
                    }
                }
                // Records that drop to zero on both counts are deleted.
                if (lpnBomDatas.Any(a => a.COMPLETE_SET_QTY == 0 && a.PICKED_SET_QTY == 0))
                {
                    lpnBomDatas.Where(a => a.COMPLETE_SET_QTY == 0 && a.PICKED_SET_QTY == 0).ToList().ForEach(a => repo.Delete(a));
                }
            }
            else
            {
                // LPNs that already have a record get their sets back. The LPNs left in lpnIdList
                // after the loop have no record yet.
                var lpnIdList = lpnQtyDic.Keys.ToList();
                foreach (var lpnBom in lpnBomDatas)
                {
                    var number = lpnQtyDic[lpnBom.LPN_ID] / mainBomDetail.BOM_QTY;
                    lpnBom.COMPLETE_SET_QTY += number;
                    lpnBom.PICKED_SET_QTY += number;
                    lpnIdList.Remove(lpnBom.LPN_ID);
                }
                if (lpnIdList.Any())
                {
                    // Each new record has both counts set to the returned sets and takes its names
                    // from the bom row, which may be missing. It is marked in LPN_BOM_UDF10.
                    var bomData = repo.Get<bom>(q => q.BOM_ID == detail.BOM_SKU);
                    repo.BatchInsert(lpnIdList.Select(s =>
                    {
                        var number = lpnQtyDic[s] / mainBomDetail.BOM_QTY;
                        var data = new lpn_bom()
                        {
                            LPN_ID = s,
                            BOM_ID = detail.BOM_SKU,
                            OWNER_ID = detail.OWNER_ID,
                            BOM_NAME = bomData?.BOM_NAME,
                            COMPLETE_SET_QTY = number,
                            PICKED_SET_QTY = number,
                            COMPLETE_SET_STATUS = 30,
                            ASSEMBLY_PART_NAME = bomData?.ASSEMBLY_PART_NAME,
                            LPN_BOM_UDF10 = "CancelShipping"
                        };
                        // The shared helper fills the remaining model fields before the batch
                        // insert.
                        CommonMethod.AutoFillModelData(data, unity);
                        return data;
                    }).ToArray());
                }
            }
        }

        protected override void OnlyFlagProcessor()
        {
            detailProcessor.SetOwnerData(ownerData);
            detailProcessor.SetRelatedData(relatedData);
            CheckExist();
            CheckShippingOrderStatus();

            // Flag-only runs take only Picked picks when no data was set. No transaction ids or
            // lot attributes are passed, and auto-commit is forced on for each line.
            if (processDataDic == null)
            {
                processDataDic = GenerateProcessData(relatedData.GetPicks().Where(n => n.ORDER_STATUS_SC == OrderStatus.Picked).ToList());
            }
            if (processDataDic == null)
            {
                return;
            }
            try
            {
                foreach (var detail in processDicKeyOrderBySku)
                {
                    var detailOrder = detail;
                    var processData = processDataDic[detail];

                    detailProcessor.SetProcessData(detailOrder, true, false, Order, true);

                    detailProcessor.SetProcessRelatedData(GetUdf(), GetParter(), GetTransport(), null, Owner, GetSku(detailOrder.SKU_ID),
                        GetSkuRule(detailOrder.SKU_ID), null,
                        null, AllDetails, OrderProcess, AllProcess, null);
                    if (processPickDataDic != null && processPickDataDic.ContainsKey(detailOrder.LINE_ID))
                    {
                        detailProcessor.SetPickDetails(processPickDataDic[detailOrder.LINE_ID]);
                    }
                    // No histories are collected on this path, and there is no BOM update or
                    // whole-order save.
                    detailProcessor.OnlyFlagExceute(processData);
                    pickDetails.Add(detailOrder, detailProcessor.PickInfos);
                    aiqd += detailProcessor.PickInfos.Sum(n => n.Value);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected override void ProcessorAfterFlag()
        {
            detailProcessor.SetOwnerData(ownerData);
            detailProcessor.SetRelatedData(relatedData);
            CheckExist();
            detailProcessor.SetOptions(aiqc);
            // The work is always rebuilt here, ignoring caller data. Only picks in Picked,
            // PartShipped or PartPicked status whose PICK_UDF10 equals this step's number as text
            // are taken.
            var flag = Step.ToString();
            var status = new[] { OrderStatus.Picked, OrderStatus.PartShipped, OrderStatus.PartPicked };
            processDataDic = GenerateProcessData(relatedData.GetPicks().Where(n => status.Contains(n.ORDER_STATUS_SC) && n.PICK_UDF10 == flag).ToList());

            if (processDataDic == null)
            {
                return;
            }
            histories = new List<shipping_detail_history>();
            foreach (var detail in processDicKeyOrderBySku)
            {
                var detailOrder = detail;
                var processData = processDataDic[detail];
                detailProcessor.SetProcessData(detailOrder, true, false, Order, IsAutoCommit);
                List<string> generateSeq = null;
                if (orderInvIds != null)
                {
                    generateSeq = new List<string>();
                    for (int i = 0; i < processData.Count; i++)
                    {
                        string nipd = null;
                        if (orderInvIds.TryTake(out nipd))
                        {
                            generateSeq.Add(nipd);
                        }
                    }
                }
                else
                {
                    generateSeq = _nextNumGenProvide.GetNextNum(NextNumGenService.INV_TRANS, processData.Count);
                }
                detailProcessor.SetProcessRelatedData(GetUdf(), GetParter(), GetTransport(), null, Owner, GetSku(detailOrder.SKU_ID),
                    GetSkuRule(detailOrder.SKU_ID), null,
                    null, AllDetails, OrderProcess, AllProcess, generateSeq);
                detailProcessor.ExceuteAfterFlag(processData);
                pickDetails.Add(detailOrder, detailProcessor.PickInfos);
                aiqd += detailProcessor.PickInfos.Sum(n => n.Value);
                histories.AddRange(detailProcessor.Data);
            }
            // After every line has run, the collected histories go to ProcessSerail.
            ProcessSerail(histories);
        }

        protected override void UpdateOrderInfo()
        {
            detailProcessor.SkipStep = SkipStep;
            detailProcessor.SetOrder(Order);
            // The header update receives the run total, the direct-update flag and the run's
            // histories.
            detailProcessor.UpdateOrderInfo(aiqd, updateOrderQtyDirectly, histories);

            // In batch detail mode no message is sent here. Otherwise the OMS message is sent
            // unless message sequencing is on.
            if (Options != null && Options.IsBatchDealDetail)
            {
                return;
            }
            if (Options == null || !Options.IsSendMessageEnableSequence)
            {
                detailProcessor.SendMessageToOMS();
            }
        }

        /// <summary>
        /// Applies the owner's shipping detail history default rules (ShippingDetailHistory) to the
        /// histories made in this run, with the order and the history's order line as rule sources
        /// (as OutboundFunction does for a single shipment). Nothing happens without rule settings.
        /// </summary>
        private void SetDataDefaultOrderDetailHistory()
        {
            if (histories == null || histories.Count == 0) return;
            var rule = unity.Resolve<DataDefaultRule.DataDefaultRuleShippingDetailHistoryProcessor>();
            rule.Init(Order.OWNER_ID, null);
            if (!rule.HasSetting) return;
            // The order DTO is built once and shared by every history.
            var order = relatedData.BuildOrderDTO();
            foreach (var history in histories)
            {
                rule.SetShippingOrderDetailHistoryData(history);
                rule.SetShippingOrderData(order);
                if (history.ORDER_LINE_ID.HasValue)
                {
                    rule.SetShippingOrderDetailData(relatedData.BuildOrderDetailDTONew(history.ORDER_LINE_ID.Value));
                }
                rule.SetDataDefault(history);
            }
        }

        /// <summary>
        /// Sends the order's OMS message here unless message sequencing is on; with sequencing it
        /// is sent right after (as the allocation and pick order processors split it), so it goes
        /// out exactly once.
        /// </summary>
        private void SendMessage()
        {
            if (Options == null || !Options.IsSendMessageEnableSequence)
            {
                detailProcessor.SendMessageToOMS();
            }
        }

        protected override void SaveOtherInfo()
        {
            // In batch detail mode, neither messages nor after-shipping work run here.
            if (Options != null && Options.IsBatchDealDetail)
            {
                return;
            }

            SendMessage();

            if (Options != null && Options.IsSendMessageEnableSequence)
            {
                detailProcessor.SendMessageToOMS();
            }

            // A whole-detail run is reported to the after-shipping work as a partial shipment; any
            // other run is reported as a whole shipment of the order.
            var isWholedShippedTheOrder = true;
            if (Options != null && Options.IsDealWhloleDetail)
            {
                isWholedShippedTheOrder = false;
            }

            var isPartShpped = !isWholedShippedTheOrder;

            outcommonmethod.DoSomethingAfterShipping(Order, Wh?.WH_GID, IsForward, isWholedShippedTheOrder, isPartShpped);
        }

        /// <summary>
        /// Groups picks by order line and matches each group to its order line. Null or empty input
        /// returns null, which callers treat as nothing to do.
        /// </summary>
        private Dictionary<shipping_order_detail, List<shipping_pick_detail>> GenerateProcessData(List<shipping_pick_detail> processData)
        {
            Dictionary<shipping_order_detail, List<shipping_pick_detail>> processDataDic = null;
            if (processData != null && processData.Count > 0)
            {
                var pickGroupData = processData.GroupBy(n => n.ORDER_LINE_ID);

                processDataDic = new Dictionary<shipping_order_detail, List<shipping_pick_detail>>();
                processDicKeyOrderBySku = new List<shipping_order_detail>();

                List<shipping_order_detail> details = null;

                // When there are as many line groups as loaded lines, all loaded lines serve as
                // candidates. Otherwise only the grouped line ids are used: from the loaded lines,
                // or from the repository for the first pick's order when none are loaded. A null
                // line id is looked up as 0.
                if (AllDetails != null && pickGroupData.Count() == AllDetails.Count)
                {
                    details = AllDetails;
                }
                else
                {
                    var lineIds = pickGroupData.Select(n => n.Key ?? 0).ToArray();
                    details = AllDetails == null ?
                        GetDetails(processData.First().SHIPPING_ORDER_ID, lineIds) :
                        AllDetails.Where(n => lineIds.Contains(n.LINE_ID)).ToList();
                }

                foreach (var pickList in pickGroupData)
                {
                    // Groups without a matching line are dropped, so their picks are not
                    // processed.
                    var detail = details.FirstOrDefault(n => n.LINE_ID == pickList.Key);
                    if (detail != null)
                    {
                        processDataDic.Add(detail, pickList.ToList());
                        processDicKeyOrderBySku.Add(detail);
                    }
                }
                // For example, lines with SKUs B, A and C are processed in the order A, B, C.
                processDicKeyOrderBySku = processDicKeyOrderBySku.OrderBy(n => n.SKU_ID).ToList();
            }
            return processDataDic;
        }

        private List<shipping_order_detail> GetDetails(string shippingOrderId, decimal[] lineIds)
        {
            return Repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(n.LINE_ID), true);
        }

        public void SetOrderInvIds(IProducerConsumerCollection<string> orderInvIds)
        {
            // The pool is not touched by Reset and is used by Processor, ProcessorAfterFlag and
            // CancelProcessor until it is replaced.
            this.orderInvIds = orderInvIds;
        }

        public override IOutboundFlowProcessor DisabledAutoCommit()
        {
            // The detail processor stops committing on its own and wraps its work in a unit of
            // work before the base class turns auto-commit off.
            detailProcessor.SetIsAutoCommit(false);
            detailProcessor.EnableUnitOfWorkWrap();
            return base.DisabledAutoCommit();
        }

        public override void SetIsAutoCommit(bool isAutoCommit)
        {
            // Keeps this processor and the detail processor on the same auto-commit setting.
            base.SetIsAutoCommit(isAutoCommit);
            detailProcessor.SetIsAutoCommit(isAutoCommit);
        }

        private Dictionary<shipping_pick_detail, decimal> BuildPickInfo(List<shipping_pick_detail> picks, decimal shippedQty)
        {
            var result = new Dictionary<shipping_pick_detail, decimal>();
            var restQty = shippedQty;
            foreach (var pick in picks)
            {
                if (restQty == 0m)
                {
                    break;
                }
                var shipped = Math.Min(pick.PICKED_QTY ?? 0, restQty);
                restQty -= shipped;
                result.Add(pick, shipped);
            }
            return result;
        }

        private void CheckShippedQty(List<shipping_pick_detail> picks, decimal shippedQty)
        {
            if (picks.Count == 0)
            {
                throw new BusinessException(C.R($"没有可发货的拣货明细"));
            }
            if (picks.Sum(n => n.PICKED_QTY) < shippedQty)
            {
                throw new BusinessException(C.R($"发货数量{shippedQty}大于可发货数量{picks.Sum(n => n.PICKED_QTY)}"));
            }
        }

        public void ResetToUpdateOrder(decimal totalQty)
        {
            // Overwrites the run total that UpdateOrderInfo passes to the detail processor.
            aiqd = totalQty;
        }

        public void SetCancelProcessData(List<shipping_detail_history> processCancelData)
        {
            isSetProcessData = true;
            // Marks the cancel data as caller-supplied so the next Reset keeps it. Building it
            // also replaces processDicKeyOrderBySku.
            processCancelDataDic = GenerateCanlelProcessData(processCancelData);
        }

        protected override void PreCancelProcess()
        {
            base.PreCancelProcess();
            // The detail processor gets the options, owner data and related data before cancel
            // processing starts.
            detailProcessor.SetOptions(aiqc);
            detailProcessor.SetOwnerData(ownerData);
            detailProcessor.SetRelatedData(relatedData);
        }

        protected override void CancelProcessor()
        {
            detailProcessor.SetOwnerData(ownerData);
            detailProcessor.SetRelatedData(relatedData);
            CheckExist();
            CheckShippingOrderStatus();

            // Without caller data, all shipping histories in the related data are taken for
            // cancellation.
            if (processCancelDataDic == null)
            {
                processCancelDataDic = GenerateCanlelProcessData(relatedData.GetShippingHistoryDetails().ToList());
            }
            if (processCancelDataDic == null)
            {
                return;
            }
            try
            {
                foreach (var detail in processDicKeyOrderBySku)
                {
                    var detailOrder = detail;
                    var processData = processCancelDataDic[detail];
                    detailProcessor.SetProcessData(detailOrder, true, false, Order, IsAutoCommit);
                    List<string> generateSeq = null;
                    if (orderInvIds != null)
                    {
                        generateSeq = new List<string>();
                        for (int i = 0; i < processData.Count; i++)
                        {
                            string nipd = null;
                            if (orderInvIds.TryTake(out nipd))
                            {
                                generateSeq.Add(nipd);
                            }
                        }
                    }
                    else
                    {
                        generateSeq = _nextNumGenProvide.GetNextNum(NextNumGenService.INV_TRANS, processData.Count);
                    }
                    // In whole-detail mode, no lot attributes are loaded.
                    detailProcessor.SetProcessRelatedData(GetUdf(), GetParter(), GetTransport(), null, Owner, GetSku(detailOrder.SKU_ID),
                        GetSkuRule(detailOrder.SKU_ID), Options != null && Options.IsDealWhloleDetail ? null : GetLotAttributes(processData.Select(p => p.LOT).Distinct().ToList()),
                        null, AllDetails, OrderProcess, AllProcess, generateSeq);

                    detailProcessor.SetRelatedData(relatedData);
                    detailProcessor.Cancel(processData);
                    // The total grows by the quantities the cancel recorded. The line's histories
                    // then go to UpdateBomInfo so the BOM sets are returned.
                    aiqd += detailProcessor.PickInfos.Sum(n => n.Value);
                    UpdateBomInfo(detailOrder, processData);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        Dictionary<shipping_order_detail, List<shipping_detail_history>> processCancelDataDic;
        /// <summary>
        /// Applies the same grouping, line matching and SKU ordering as GenerateProcessData, but to
        /// shipment histories grouped by their order line id.
        /// </summary>
        private Dictionary<shipping_order_detail, List<shipping_detail_history>> GenerateCanlelProcessData(List<shipping_detail_history> processCancelHistoryData)
        {
            Dictionary<shipping_order_detail, List<shipping_detail_history>> processDataDic = null;
            if (processCancelHistoryData != null && processCancelHistoryData.Count > 0)
            {
                var pickGroupData = processCancelHistoryData.GroupBy(n => n.ORDER_LINE_ID);

                processDataDic = new Dictionary<shipping_order_detail, List<shipping_detail_history>>();
                processDicKeyOrderBySku = new List<shipping_order_detail>();

                List<shipping_order_detail> details = null;

                if (AllDetails != null && pickGroupData.Count() == AllDetails.Count)
                {
                    details = AllDetails;
                }
                else
                {
                    var lineIds = pickGroupData.Select(n => n.Key ?? 0).ToArray();
                    details = AllDetails == null ?
                        GetDetails(processCancelHistoryData.First().SHIPPING_ORDER_ID, lineIds) :
                        AllDetails.Where(n => lineIds.Contains(n.LINE_ID)).ToList();
                }

                foreach (var pickList in pickGroupData)
                {
                    var detail = details.FirstOrDefault(n => n.LINE_ID == pickList.Key);
                    if (detail != null)
                    {
                        processDataDic.Add(detail, pickList.ToList());
                        processDicKeyOrderBySku.Add(detail);
                    }
                }
                processDicKeyOrderBySku = processDicKeyOrderBySku.OrderBy(n => n.SKU_ID).ToList();
            }
            return processDataDic;
        }

        protected override void SendEventLog()
        {
            // Shipping registers the shipping post event. Cancelling first turns on message
            // sequencing, then registers the cancel-shipping event.
            if (!IsForward)
            {
                MessageTool.RegisterStandardPostEventCode(SCM.WMS7.Service.Tools.StandardPostEventCode.OUT_POST_SHIPPING);
            }
            else
            {
                MessageTool.EnableSequence();
                MessageTool.RegisterStandardPostEventCode(SCM.WMS7.Service.Tools.StandardPostEventCode.OUT_POST_CANCEL_SHIPPING);
            }
            // The event message is the order mapped to the edit DTO and extended with UDF,
            // transport and partner data. Its OMS flag follows aiqc.IsNewSendMessage and is false
            // when there is no aiqc.
            var messageDto = Order.Map<shipping_order, ShippingOrderEditMessageDTO>();
            messageDto.Extend(relatedData.GetUdf());
            messageDto.Extend(relatedData.GetTransport());
            messageDto.Extend(relatedData.GetParter());
            messageDto.IS_SEND_OMS_MSG = aiqc != null && aiqc.IsNewSendMessage;
            MessageTool.SaveStandardPostEventLog(messageDto, orderId, orderId);
        }

        /// <summary>
        /// Whether the order's picks have reached the "maximum allocate pick status" that makes the order be
        /// allocated again. Nothing in the tree shows that status, and no caller turns the check on
        /// (ShippingOrderOptions.IsEnableMaxAllocatePickStatus is never set), so a call refuses.
        /// </summary>
        public bool IsMaxAllocatePickStatusProxyValidate()
        {
            throw new NotSupportedException("The maximum allocate pick status is not in this tree.");
        }
    }
}

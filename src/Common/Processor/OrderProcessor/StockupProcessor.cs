/*
 * Runs stock-up, its cancellation and pick generation for a shipping order. It hands each order
 * line to a line-level StockupProcessor (detailProcessor) and gathers what that processor returns.
 * Callers first set any optional inputs; Processor or CancelProcessor then loop over
 * ProcessDetails, set up detailProcessor for each line and run it. Each line's Stockups2 rows go
 * into stockupDetails and their quantity into totalQty. In a BOM kit the main component line is
 * stocked first on pallets with free sets, then each other component once per pallet, case and
 * location group of the main line's rows.
 */
using Autofac;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Rule;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    /// <summary>
    /// Order-level stock-up step. Reset clears only totalQty and lineIdData; every other field
    /// keeps its value for the life of the instance.
    /// </summary>
    public class StockupProcessor : OutboundFlowAbstratorProcessor
    {
        public StockupProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            // Step manager of the OT kind. UpdateShippingOrderProcess registers this step's
            // statuses with it and uses it to rebuild an operation flow that is not JSON.
            this.stepManager = new ProcessStepManager(ProcessStepManager.OT, unity);
            // The line stock-up that this order processor hands each line to, as the other order processors do.
            this.detailProcessor = new SCM.WMS7.Service.Common.Processor.StockupProcessor(unity);
        }

        private ProcessStepManager stepManager;
        private SCM.WMS7.Service.Common.Processor.StockupProcessor detailProcessor;
        /// <summary>
        /// Stock-up rows handed in through SetProcessData, keyed by their order line. When set,
        /// only these lines are processed, and each one works on its own rows.
        /// </summary>
        private Dictionary<shipping_order_detail, List<shipping_stockup_detail>> processDataDic;
        /// <summary>
        /// Picks with the quantity to cancel, keyed by order line; CancelPick walks it.
        /// </summary>
        private Dictionary<shipping_order_detail, Dictionary<shipping_pick_detail, decimal>> processPickDataDic;
        /// <summary>
        /// Sum of STOCKUP_QTY over each line run's Stockups2, added by RecordDetailResult. A run
        /// whose total is zero or less fails in CheckAllocation.
        /// </summary>
        private decimal totalQty = 0;
        private Func<shipping_order_detail, List<shipping_stockup_detail>> generateDetailFunc;
        private List<shipping_stockup_detail> stockups;
        /// <summary>
        /// Stock-up rows per SKU, shared by all lines of the same SKU and handed to the line
        /// processor. It stays null unless SetSkuStockupeds is called.
        /// </summary>
        private Dictionary<string, List<shipping_stockup_detail>> skuStockupeds;
        private Dictionary<decimal, List<shipping_pick_detail>> _pickDetails;
        private List<v_shipping_detail_list> vshippingdList;
        /// <summary>
        /// Quantity per LINE_ID, set for BOM lines by CheckMathCaseStockup and for deferred
        /// components by Processor. Its keys also feed ProcessDetails when no rows or explicit
        /// lines are set.
        /// </summary>
        private Dictionary<decimal, decimal?> lineIdData;
        /// <summary>
        /// Rows made or cancelled by this instance, per order line. StockupDetails flattens it,
        /// UpdateBomInfo reads each line's entry, and Processor reads the main component's entry to
        /// drive the deferred components.
        /// </summary>
        private Dictionary<shipping_order_detail, List<shipping_stockup_detail>> stockupDetails = new Dictionary<shipping_order_detail, List<shipping_stockup_detail>>();
        /// <summary>
        /// Lines set by SetProcessOrderDetail; ProcessDetails prefers them when the list is
        /// non-empty.
        /// </summary>
        private List<shipping_order_detail> _processDetails;
        private IAssignInv assignInv;
        /// <summary>
        /// Results gathered by GeneratePickDetailByInv; null until that method runs.
        /// </summary>
        private List<SyncResult> generatePickDetailResult = null;

        /// <summary>
        /// The line processor itself, the same object used for every line this instance runs.
        /// </summary>
        public SCM.WMS7.Service.Common.Processor.StockupProcessor DetailStockupProcessor
        {
            get
            {
                return detailProcessor;
            }
        }

        public override int Step
        {
            get
            {
                return OrderOptionStep.Stockup;
            }
        }


        /// <summary>
        /// View rows of the order lines. StockupMain hands each line's row to the line processor.
        /// BOM handling writes LPN_ID, CASE_ID, LOC and rule IDs into a row before its line is
        /// stocked.
        /// </summary>
        public List<v_shipping_detail_list> vshippingdetailList
        {
            get
            {
                return vshippingdList;
            }
            set
            {
                vshippingdList = value;
            }
        }

        /// <summary>
        /// The line processor's status is restored after the base has set up the order.
        /// </summary>
        public override void Init(string orderId)
        {
            base.Init(orderId);
            detailProcessor.RecoverStatus();
        }

        protected override void Reset()
        {
            // Only the run total and the BOM quantity map are cleared here. Data given through the
            // Set methods and the rows in stockupDetails remain.
            totalQty = 0;
            lineIdData = null;
        }

        public void SetProcessData(List<shipping_stockup_detail> processData)
        {
            processDataDic = GenerateProcessData(processData);
        }

        public void SetInvAssign(IAssignInv assignInv)
        {
            this.assignInv = assignInv;
        }

        protected override List<shipping_order_detail> ProcessDetails
        {
            get
            {
                // Lines are chosen in this order: explicit lines, the lines of the given stock-up
                // rows, the lines keyed in lineIdData (loaded through relatedData), then the
                // base's lines. The choice is made afresh on every read, so setting lineIdData
                // changes which branch later reads take.
                if (_processDetails != null && _processDetails.Any())
                {
                    return _processDetails;
                }
                if (processDataDic != null)
                {
                    return processDataDic.Keys.ToList();
                }
                if (lineIdData != null)
                {
                    return relatedData.GetDetails(lineIdData.Keys.ToList());
                }
                return base.ProcessDetails;
            }
        }

        public void SetProcessOrderDetail(List<shipping_order_detail> details)
        {
            _processDetails = details;
        }

        protected override void CancelProcessor()
        {
            // Cancels line by line. When given rows exist, only lines that have rows are
            // cancelled, and they are cancelled with those rows. The rows each cancel returns are
            // kept per line, and UpdateBomInfo uses them to move the pallets' set counts.
            CheckExist();
            CheckShippingOrderStatus();
            if (aiqc != null)
            {
                detailProcessor.SetOptions(aiqc);
            }
            foreach (var detail in ProcessDetails)
            {
                detailProcessor.SetProcessData(detail, true, false, Order, IsAutoCommit);
                if (processDataDic != null)
                {
                    if (!processDataDic.ContainsKey(detail))
                    {
                        continue;
                    }
                    detailProcessor.SetStockupDetails(processDataDic[detail]);
                }
                detailProcessor.Cancel();
                RecordDetailResult();
                // Add, not append: a line already present in stockupDetails raises an exception.
                stockupDetails.Add(detail, detailProcessor.Stockups2);
                UpdateBomInfo(detail);
            }
        }

        /// <summary>
        /// setBomOrderDetailViewData
        /// </summary>
        private void SetBomOrderDetailViewData() 
        {
            // Loads the view rows of the order's BOM lines from the repository. It does so only
            // when the current list is empty or its number of matching rows differs from the
            // number of BOM lines. The async query is waited on with Result.
            var lineIds = ProcessDetails.Where(w=>!string.IsNullOrWhiteSpace(w.BOM_SKU)).Select(s => s.LINE_ID).ToList();   
            if (lineIds.Any())
            { 
                if (vshippingdetailList == null || !vshippingdetailList.Any() || vshippingdetailList.Where(w=> lineIds.Contains(w.LINE_ID)).Count() != lineIds.Count)
                {
                    vshippingdetailList = Repo.GetByQueryAsync<v_shipping_detail_list>(q => q.SHIPPING_ORDER_ID == Order.SHIPPING_ORDER_ID && lineIds.Contains(q.LINE_ID)).Result;
                } 
            }
        }

        /// <summary>
        /// Works out the quantity to stock for one BOM line and records it in lineIdData by
        /// LINE_ID. For a main component the returned list is empty, so Processor stocks the line
        /// at once. Any other component comes back in the list, so Processor stocks it after the
        /// main lines. Throws when the BOM has no main component or the quantity worked out is
        /// zero.
        /// </summary>
        private List<shipping_order_detail> CheckMathCaseStockup(shipping_order_detail detail)
        {
            var mathDetail = new List<shipping_order_detail>();
            if (!BomMainDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.IS_MAIN_CONPONENT == "Y"))
            {
                throw new BusinessException(detail.BOM_SKU + C.R("BOM_NOT_MAIN_CONPONENT"));
            }

            var isMainComponent = BomMainDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.COMPONENT_SKU_ID==detail.SKU_ID && a.IS_MAIN_CONPONENT == "Y");
            // Filled once per run with each processed line's GetDecReduce of ORDER_QTY and
            // STOCKUP_QTY; BOM lines then overwrite their own entry.
            if (lineIdData == null)
            {
                lineIdData = ProcessDetails.ToDictionary(k => k.LINE_ID, v => (decimal?)CommonMethod.GetDecReduce(v.ORDER_QTY, v.STOCKUP_QTY));
            }
            // First throws if the BOM has no row for this line's SKU.
            var bomDetail = BomDetails.First(a => a.BOM_ID == detail.BOM_SKU && a.COMPONENT_SKU_ID == detail.SKU_ID) ;
            if (isMainComponent)
            {
                // A pallet's free sets are COMPLETE_SET_QTY minus ALLOCATED_SET_QTY minus
                // STOCKUP_SET_QTY, floored, with null as zero. Only pallets with at least one free
                // set count; for example, 5 − 1 − 1.5 = 2.5 gives 2 sets.
                var lpnDatas = LpnBomDatas.Where(w=>w.BOM_ID == detail.BOM_SKU && (Math.Floor(w.COMPLETE_SET_QTY.GetValueOrDefault()- w.ALLOCATED_SET_QTY.GetValueOrDefault()- w.STOCKUP_SET_QTY.GetValueOrDefault()) > 0));
                // A line bound to an LPN looks only at that pallet.
                if (!detail.LPN_ID.CheckIsNull())
                {
                    lpnDatas = lpnDatas.Where(w => w.LPN_ID == detail.LPN_ID).ToList();
                }
 
                // dataDic maps each pallet to its free set count, and qty is the total over all
                // pallets.
                var dataDic = lpnDatas.Where(w => Math.Floor(w.COMPLETE_SET_QTY.GetValueOrDefault() - w.ALLOCATED_SET_QTY.GetValueOrDefault() - w.STOCKUP_SET_QTY.GetValueOrDefault()) > 0).ToDictionary(k => k, v => Math.Floor(v.COMPLETE_SET_QTY.GetValueOrDefault() - v.ALLOCATED_SET_QTY.GetValueOrDefault() - v.STOCKUP_SET_QTY.GetValueOrDefault()));
                var qty = dataDic.Values.Sum();

                var lpnBoms = new List<lpn_bom>(lpnDatas);
                var lpnDics = new List<lpn_bom>();
                var orderQty = CommonMethod.GetDecReduce(detail.ORDER_QTY, detail.STOCKUP_QTY);
                // Pallets are narrowed only when the free sets exceed what the line still needs.
                // The subset comes from CombinationSumMinLength over the free set counts and the
                // outstanding quantity in sets.
                var orderSetQty = Math.Ceiling((decimal)(orderQty / bomDetail.BOM_QTY));
                // Example: an outstanding orderQty of 10 at BOM_QTY 2 gives 5 sets. Pallets with
                // 3, 2 and 4 free sets give qty 9, and since 5 < 9 the pallets are narrowed to
                // those matching the counts the combination returns.
                if (orderSetQty < qty)
                {
                    foreach (var item in CommonMethod.CombinationSumMinLength(dataDic.Values.ToArray(), orderSetQty))
                    {
                        // Each returned count is matched to the first pallet with that count not
                        // yet taken. So if a count appears twice, two different pallets with that
                        // count are both used.
                        var lpnBom = dataDic.First(w => w.Value == item && !lpnDics.Contains(w.Key)).Key;
                        lpnDics.Add(lpnBom);
                        lpnBoms.Remove(lpnBom);
                    }
                }
                // Without narrowing, every free pallet stays in play and qty stays the full total.
                if (lpnDics.Any())
                {
                    lpnDatas = lpnDics;
                    qty = lpnDatas.Sum(s=> Math.Floor(s.COMPLETE_SET_QTY.GetValueOrDefault() - s.ALLOCATED_SET_QTY.GetValueOrDefault() - s.STOCKUP_SET_QTY.GetValueOrDefault()));
                }

                // The line's view row must exist, or First throws. Its LPN_ID becomes the distinct
                // chosen pallets joined by commas, and StockupMain later hands that row to the
                // line processor.
                var cvData = vshippingdList.First(f => f.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && f.LINE_ID == detail.LINE_ID);
                cvData.LPN_ID = string.Join(",", lpnDatas.Select(s => s.LPN_ID).Where(w => !w.CheckIsNull()).Distinct().ToArray());
                // The quantity is capped by what the chosen pallets hold. For example, 4 free sets
                // at BOM_QTY 2 cover 8 units: an orderQty of 10 gives 8, and an orderQty of 6
                // gives 6.
                var qtyinfo = orderQty >= qty * bomDetail.BOM_QTY ? qty * bomDetail.BOM_QTY : orderQty;
                if (qtyinfo == 0)
                {
                    throw new BusinessException(C.R("NOT_CAN_STOCKUP_MATCHING_INFORMATION"));
                }
                if (!lineIdData.ContainsKey(detail.LINE_ID))
                {
                    lineIdData.Add(detail.LINE_ID, qtyinfo);
                }
                else {
                    lineIdData[detail.LINE_ID] = qtyinfo;
                }
            }
            else
            {
                // For a non-main component, the quantity follows how far the main component line
                // has been stocked.
                var mainBomDetail = BomMainDetails.First(f => f.BOM_ID == detail.BOM_SKU);

                // The main component's order line must be among the processed lines, or First
                // throws.
                var mainordeDetail = ProcessDetails.First(w => w.BOM_SKU == detail.BOM_SKU && w.SKU_ID == mainBomDetail.COMPONENT_SKU_ID);

                var orderQty = CommonMethod.GetDecReduce(detail.ORDER_QTY, detail.STOCKUP_QTY);
                var mainStockupQty = mainordeDetail.STOCKUP_QTY / mainBomDetail.BOM_QTY;
                var stockupQty = detail.STOCKUP_QTY / bomDetail.BOM_QTY;
                // diffQty is the units this component still lacks to match the main's stocked
                // sets. Main BOM_QTY 1 with 4 stocked is 4 sets; this BOM_QTY 3 with 6 stocked is
                // 2 sets; so diffQty is (4 − 2) × 3 = 6.
                var diffQty = (mainStockupQty - stockupQty) * bomDetail.BOM_QTY;
                // If the main line has stocked sets and the outstanding quantity exceeds diffQty,
                // the quantity is capped at diffQty (outstanding 9 gives 6). Otherwise the whole
                // outstanding quantity is used.
                var qtyinfo = (mainStockupQty > 0)&& orderQty > diffQty.GetValueOrDefault() ? diffQty.GetValueOrDefault() : orderQty;
                if (qtyinfo == 0)
                {
                    throw new BusinessException(C.R("NOT_CAN_STOCKUP_MATCHING_INFORMATION"));
                }
                if (!lineIdData.ContainsKey(detail.LINE_ID))
                {
                    lineIdData.Add(detail.LINE_ID, qtyinfo);
                }
                else
                {
                    lineIdData[detail.LINE_ID] = qtyinfo;
                }
                // Processor's second pass replaces this line's lineIdData entry per pallet group.
                // A zero result here still stops the run.
                mathDetail.Add(detail);
            }
            return mathDetail;        
        }

        protected override void Processor()
        {
            // Runs in two passes. The first pass runs plain lines and BOM main components through
            // StockupMain and UpdateBomInfo, and sets other BOM components aside. The second pass
            // stocks each set-aside component against the main line's rows. Finally the run fails
            // if nothing was stocked, and otherwise applies the owner's default rules to the rows
            // made.
            CheckExist();
            CheckShippingOrderStatus();
            var mathDetails = new List<shipping_order_detail>();
            foreach (var detail in ProcessDetails)
            {
                if (!string.IsNullOrWhiteSpace(detail.BOM_SKU))
                {
                    // Called for every BOM line, but it reloads only when the view rows do not
                    // cover the BOM lines.
                    SetBomOrderDetailViewData();
                    var matchdetails = CheckMathCaseStockup(detail);
                    if (matchdetails.Any())
                    {
                        mathDetails.AddRange(matchdetails);
                        continue;
                    }
                } 
                StockupMain(detail);
                // UpdateBomInfo follows the stock-up, so the pallets' STOCKUP_SET_QTY reflects
                // this line's rows.
                UpdateBomInfo(detail);
            }
            if (mathDetails.Any())
            {
                // Each set-aside component needs its main line's entry in stockupDetails from this
                // run; otherwise the dictionary indexer throws.
                foreach (var item in mathDetails)
                {
                    var mainBomDetail = BomMainDetails.First(f => f.BOM_ID == item.BOM_SKU);
                    var bomDetail = BomDetails.First(a => a.BOM_ID == item.BOM_SKU && a.COMPONENT_SKU_ID == item.SKU_ID);
                    var mainordeDetail = ProcessDetails.First(f => f.SKU_ID == mainBomDetail.COMPONENT_SKU_ID && f.BOM_SKU == item.BOM_SKU);
                    var cvData = vshippingdList.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == item.LINE_ID);
                    // The component takes the main line's allocation and rotation rules.
                    cvData.ALLOCATE_RULE_ID = mainordeDetail.ALLOCATE_RULE_ID;
                    cvData.ROTATION_RULE_ID = mainordeDetail.ROTATION_RULE_ID;
                    // One stock-up per pallet, case and location group of the main line's rows,
                    // each pinned to that group through the view row.
                    foreach (var lpnStockup in stockupDetails[mainordeDetail].GroupBy(g => new { g.LPN_ID, g.CASE_ID, g.LOC }))
                    {
                        cvData.LPN_ID = lpnStockup.Key.LPN_ID;
                        cvData.CASE_ID = lpnStockup.Key.CASE_ID;
                        cvData.LOC = lpnStockup.Key.LOC;
                        // Scales the group's main units to this component. For example, 4 main
                        // units at main BOM_QTY 1 and component BOM_QTY 3 give 4 / 1 × 3 = 12.
                        lineIdData[item.LINE_ID] = lpnStockup.Sum(s=> s.STOCKUP_QTY) / mainBomDetail.BOM_QTY * bomDetail.BOM_QTY;
                        StockupMain(item);
                    }
                }

            }
            // Runs after both passes, so totalQty includes the deferred components.
            CheckAllocation();
            SetDataDefaultStockupDetail();
        }

        public void SetSupportWaveStockupDetail(bool isSupportWaveStockupDetail)
        {
            detailProcessor.SetSupportWaveStockupDetail(isSupportWaveStockupDetail);
        }

        private void CheckAllocation()
        {
            // totalQty is summed by RecordDetailResult after each line run; zero or less throws a
            // BusinessException.
            if (totalQty <= 0)
            {
                throw new BusinessException("没有备货的数据");
            }
        }

        private void UpdateBomInfo(shipping_order_detail detail)
        {
            // Moves the pallets' STOCKUP_SET_QTY by the sets this line's rows took. It acts only
            // for main component lines whose rows carry an LPN. Units per LPN are divided by the
            // main BOM_QTY; for example, 6 units at BOM_QTY 2 are 3 sets. The sets are added when
            // IsForward is false and subtracted when it is true.
            if (string.IsNullOrWhiteSpace(detail.BOM_SKU))
            {
                return;
            }
            if (!BomMainDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.COMPONENT_SKU_ID == detail.SKU_ID))
            {
                return;
            }
            if (!stockupDetails.ContainsKey(detail) || !stockupDetails[detail].Any(w => !w.LPN_ID.CheckIsNull()))
            {
                return;
            }
            var bomDetail = BomMainDetails.First(f => f.BOM_ID == detail.BOM_SKU && f.COMPONENT_SKU_ID == detail.SKU_ID);
            var lpnQtyDic = stockupDetails[detail].Where(w => !w.LPN_ID.CheckIsNull()).GroupBy(g => g.LPN_ID).ToDictionary(k => k.Key, v => v.Sum(s => s.STOCKUP_QTY));

            foreach (var bomData in LpnBomDatas.Where(w => w.BOM_ID == detail.BOM_SKU && lpnQtyDic.Keys.Contains(w.LPN_ID)).ToList())
            {
                var stockupLpnQty = lpnQtyDic[bomData.LPN_ID] / bomDetail.BOM_QTY;
                if (!IsForward)
                {
                    bomData.STOCKUP_SET_QTY += stockupLpnQty;
                }
                else
                {
                    bomData.STOCKUP_SET_QTY -= stockupLpnQty;
                }
            }
        }

        private void StockupMain(shipping_order_detail detail) {
            // Sets up the line processor for one line: its data, view row, given rows, options,
            // shared SKU rows, assigner, generator and the rows made so far. Then it runs the
            // processor and records the result.
            detailProcessor.SetProcessData(detail, true, false, Order, IsAutoCommit);
            if (vshippingdList != null)
            {
                // FirstOrDefault may give null, which is passed to SetAssingData as is.
                var vshippingdetailView = vshippingdList.FirstOrDefault(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.LINE_ID == detail.LINE_ID);
                detailProcessor.SetAssingData(vshippingdetailView);
            }
            if (processDataDic != null)
            {
                // With given rows, a line that has none returns before Exceute, so nothing is
                // stocked or recorded for it.
                if (!processDataDic.ContainsKey(detail))
                {
                    return;
                }
                detailProcessor.SetStockupDetails(processDataDic[detail]);
            }
            if (aiqc != null)
            {
                detailProcessor.SetOptions(aiqc);
            }
            if (skuStockupeds != null)
            {
                // Each SKU's list is created on first use and shared by later lines of that SKU.
                if (!skuStockupeds.ContainsKey(detail.SKU_ID))
                {
                    skuStockupeds.Add(detail.SKU_ID, new List<shipping_stockup_detail>());
                }
                detailProcessor.SetStockuped(skuStockupeds[detail.SKU_ID]);
            }
            detailProcessor.SetInvAssign(assignInv);
            detailProcessor.SetGenerateDetail(generateDetailFunc);
            // The rows made so far in this run are handed over as a newly flattened list.
            detailProcessor.SetCurrentTheadProcessStockupeds(StockupDetails);
            detailProcessor.Exceute();
            RecordDetailResult();
            if (detailProcessor.Stockups2 != null)
            {
                // Rows are appended, not replaced, because a deferred BOM component runs once per
                // pallet group and collects all its rows under one line.
                if (!stockupDetails.ContainsKey(detail))
                {
                    stockupDetails.Add(detail, detailProcessor.Stockups2);
                }
                else
                {
                    stockupDetails[detail].AddRange(detailProcessor.Stockups2);
                }
            }
        }

        public List<shipping_stockup_detail> StockupDetails {
            get {
                // A new flat list on each read, so adding to or removing from it leaves
                // stockupDetails unchanged. The row objects themselves are shared.
                return stockupDetails.Values.SelectMany(s => s).ToList();
            }        
        }

        private Dictionary<shipping_order_detail, List<shipping_stockup_detail>> GenerateProcessData(List<shipping_stockup_detail> processData)
        {
            Dictionary<shipping_order_detail, List<shipping_stockup_detail>> processDataDic = null;
            // Groups the rows by ORDER_LINE_ID and pairs each group with its order line. The lines
            // are loaded for the first row's SHIPPING_ORDER_ID, so all rows are treated as
            // belonging to that order. Groups whose line is not found are dropped. Null or empty
            // input gives null, which leaves ProcessDetails to its other sources.
            if (processData != null && processData.Count > 0)
            {
                var stockupData = processData.GroupBy(n => n.ORDER_LINE_ID);
                processDataDic = new Dictionary<shipping_order_detail, List<shipping_stockup_detail>>();
                var detailDatas = GetDetails(stockupData.Select(n => n.Key.GetValueOrDefault()).ToArray(), processData.First().SHIPPING_ORDER_ID);
                foreach (var item in stockupData)
                {
                    var detail = detailDatas.FirstOrDefault(n => n.LINE_ID == item.Key);
                    if (detail != null)
                    {
                        processDataDic.Add(detail, item.ToList());
                    }
                }
            }
            return processDataDic;
        }

        private Dictionary<shipping_order_detail, Dictionary<shipping_pick_detail, decimal>> GenerateProcessData(Dictionary<shipping_pick_detail, decimal> processData)
        {
            Dictionary<shipping_order_detail, Dictionary<shipping_pick_detail, decimal>> processDataDic = null;
            // Groups the picks and their quantities in the same way, by the pick's ORDER_LINE_ID.
            // Null or empty input gives null.
            if (processData != null && processData.Count > 0)
            {
                var pickData = processData.GroupBy(n => n.Key.ORDER_LINE_ID);
                processDataDic = new Dictionary<shipping_order_detail, Dictionary<shipping_pick_detail, decimal>>();
                var detailDatas = GetDetails(pickData.Select(n => n.Key.GetValueOrDefault()).ToArray(), processData.First().Key.SHIPPING_ORDER_ID);
                foreach (var item in pickData)
                {
                    var detail = detailDatas.FirstOrDefault(n => n.LINE_ID == item.Key);
                    if (detail != null)
                    {
                        processDataDic.Add(detail, item.ToDictionary(n => n.Key, n => n.Value));
                    }
                }
            }
            return processDataDic;
        }

        public void SetGenerateDetail(Func<shipping_order_detail, List<shipping_stockup_detail>> generateStockupDetails)
        {
            generateDetailFunc = generateStockupDetails;
        }

        protected override void UpdateOrderInfo()
        {
            // Passes the run total to the line processor's order update. A run with IsForward
            // false that leaves TOTAL_STOCKUP_QTY at zero throws.
            detailProcessor.UpdateOrderInfo(totalQty);
            if (Order.TOTAL_STOCKUP_QTY == 0 && !IsForward)
            {
                throw new BusinessException("备货失败");
            }
        }
        protected override void UpdateOrderStatus()
        {
            // Line stock-up statuses are updated before the base updates the order status.
            detailProcessor.UpdateStockupStatus();
            base.UpdateOrderStatus();
        }

        protected override int? GetShippingOrderStatus()
        {
            return Order.ORDER_STATUS_SC;
        }

        protected override void UpdateShippingOrderProcess(int orgStatus)
        {
            var process = Process;
            // The step is Processing while any line has STOCKUP_QTY of zero or below ORDER_QTY
            // (for example 5 of 10), and Complete otherwise.
            var isInCompleted = AllDetails.Any(n => {
                return n.STOCKUP_QTY == 0 || n.STOCKUP_QTY < n.ORDER_QTY;
            });
            UpdateProcess(process, isInCompleted);
            stepManager.Register(Step, AllProcess.Select(n => new ProcessStatusList() { Descr = n.EXECUTE_OPSTEP_DESCR, Status = n.EXECUTE_OPSTEP_SC, SeqNo = n.SEQ_NO.GetValueOrDefault() }).ToList());
            // A JSON operation flow is updated in place with the step and its status. Otherwise
            // the flow text is split on "-->" and rebuilt by the step manager.
            if(StringExtensions.IsJson(OrderProcess.ORDER_OPERATION_FLOW))
            {
                OrderProcess.ORDER_OPERATION_FLOW = CommonMethod.JsonGenerateOperationFlowStatus(OrderProcess.ORDER_OPERATION_FLOW
                    , process.EXECUTE_OPSTEP_SC
                    , process.PROCESS_STATUS);
            }
            else
            {
                OrderProcess.ORDER_OPERATION_FLOW = stepManager.GenerateOperationFlowStatus(
                         Order.SHIPPING_ORDER_ID,
                         OrderProcess.ORDER_OPERATION_FLOW.Split(new string[] { "-->" }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                         process.PROCESS_STATUS,
                         process.EXECUTE_OPSTEP_DESCR
                     );
            } 
            Operation();
        }

        protected override bool HasCurrentStep()
        {
            // The step counts as reached once any line has stocked quantity.
            return AllDetails.Any(n =>
            {
                return n.STOCKUP_QTY > 0;
            });
        }

        public override void RecordDetailResult()
        {
            // Adds the summed STOCKUP_QTY of the line processor's last Stockups2, with null as
            // zero. A null result adds nothing.
            if (detailProcessor.Stockups2 == null)
            {
                return;
            }
            totalQty += detailProcessor.Stockups2.Sum(n => n.STOCKUP_QTY).GetValueOrDefault();
        }

        private void UpdateProcess(shipping_process_list process, bool isInCompleted)
        {
            // Sets Processing or Complete from isInCompleted, then the dates. Processing keeps or
            // sets the begin time and clears the end time. Complete keeps existing times and fills
            // any missing one with the current time. AutoFillModelData runs last.
            if (isInCompleted)
            {
                process.PROCESS_STATUS = ProcessStatus.Processing;
            }
            else
            {
                process.PROCESS_STATUS = ProcessStatus.Complete;
            }
            if (process.PROCESS_STATUS == ProcessStatus.New)
            {
                process.EXECUTE_B_DATE = null;
                process.EXECUTE_E_DATE = null;
            }
            else if (process.PROCESS_STATUS == ProcessStatus.Processing)
            {
                if (process.EXECUTE_B_DATE == null)
                {
                    process.EXECUTE_B_DATE = System.DateTime.Now;
                }
                process.EXECUTE_E_DATE = null;
            }
            else
            {
                if (process.EXECUTE_B_DATE == null)
                {
                    process.EXECUTE_B_DATE = System.DateTime.Now;
                }
                if (process.EXECUTE_E_DATE == null)
                {
                    process.EXECUTE_E_DATE = System.DateTime.Now;
                }
            }
            CommonMethod.AutoFillModelData(process, unity);
        }

        public List<ShippingPickDetailQueryDTO> GeneratePickDetail(string shippingOrderId, List<decimal> lineIds)
        {
            // Loads the lines' stock-up rows that are not in Stockup or Closed status, keeps them
            // for GetStockups, and throws if there are none. SkuAllocatedInvs is cleared once
            // before the loop, not per line.
            var pickDetails = new List<ShippingPickDetailQueryDTO>();
            stockups = GetStockupDetails(shippingOrderId, lineIds.Cast<decimal?>().ToList());
            CheckHasStockups(stockups);
            var stockupData = stockups.GroupBy(n => n.ORDER_LINE_ID);
            // Key.Value requires every row to carry an ORDER_LINE_ID.
            var orderDetails = relatedData.GetDetails(stockupData.Select(n => n.Key.Value).ToArray());
            detailProcessor.SkuAllocatedInvs = null;
            foreach (var item in stockupData)
            {
                var lineId = item.Key;
                detailProcessor.SetProcessData(orderDetails.FirstOrDefault(n => n.LINE_ID == lineId), true, true);
                pickDetails.AddRange(detailProcessor.GeneratePickDetail(item.ToList()));
            }
            return pickDetails;
        }

        /// <summary>
        /// 实际库存，最好做锁
        /// </summary>
        public List<ShippingPickDetailQueryDTO> GeneratePickDetail(List<shipping_stockup_detail> stockupDatas, List<vinventory> invDatas, bool isForceMatching = false, List<string> ignoreFields = null)
        {
            var pickDetails = new List<ShippingPickDetailQueryDTO>();
            var stockupData = stockupDatas.GroupBy(n => n.ORDER_LINE_ID);
            var orderDetails = relatedData.GetDetails(stockupData.Select(n => n.Key.Value).ToArray());
            // When IsAlwaysKeepInvUsed is set, SkuAllocatedInvs is kept from earlier calls instead
            // of being cleared.
            if (Options == null || !Options.IsAlwaysKeepInvUsed)
            {
                detailProcessor.SkuAllocatedInvs = null;
            }
            foreach (var item in stockupData)
            {
                var lineId = item.Key;
                detailProcessor.SetProcessData(orderDetails.FirstOrDefault(n => n.LINE_ID == lineId), true, true);
                pickDetails.AddRange(detailProcessor.GeneratePickDetailBySku(item.ToList(), invDatas, isForceMatching, ignoreFields));
            }
            return pickDetails;
        }

        /// <summary>The picks of the given stock-up rows, line by line of the given order lines (as the (shippingOrderId, lineIds) form, with the rows handed in).</summary>
        public List<ShippingPickDetailQueryDTO> GeneratePickDetail(List<shipping_order_detail> details, List<shipping_stockup_detail> stockupDatas)
        {
            var pickDetails = new List<ShippingPickDetailQueryDTO>();
            // No rows are loaded or checked; the order lines come from the caller. A group with no
            // matching line passes null to SetProcessData.
            detailProcessor.SkuAllocatedInvs = null;
            foreach (var item in stockupDatas.GroupBy(n => n.ORDER_LINE_ID))
            {
                detailProcessor.SetProcessData(details.FirstOrDefault(n => n.LINE_ID == item.Key), true, true);
                pickDetails.AddRange(detailProcessor.GeneratePickDetail(item.ToList()));
            }
            return pickDetails;
        }

        /// <summary>
        /// The picks of the given stock-up rows and quantities (each quantity the row's PICKED_QTY to pick), line by line of the
        /// given order lines: the extra's condition (LOC/LPN_ID/CASE_ID) narrows the stock of a row, toInvKey gives the target LPN/case/location.
        /// </summary>
        public List<ShippingPickDetailQueryDTO> GeneratePickDetail(List<shipping_order_detail> details, List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> stockupDatas, InvKeyDTO toInvKey, ShippingWaveStockupModeStrategy.Extra.IShippingStockupDetailExtra extra)
        {
            var pickDetails = new List<ShippingPickDetailQueryDTO>();
            // Unlike the other forms, this one leaves SkuAllocatedInvs as it is.
            foreach (var item in stockupDatas.GroupBy(n => n.Key.ORDER_LINE_ID))
            {
                detailProcessor.SetProcessData(details.FirstOrDefault(n => n.LINE_ID == item.Key), true, true);
                var waveStockups = item.Select(pair =>
                {
                    // Each pair is mapped on its own through a one-entry dictionary. PICKED_QTY is
                    // therefore the pair's quantity, and the same row can appear in several pairs.
                    var dto = ToShippingWaveStockup(new Dictionary<shipping_stockup_detail, decimal> { { pair.Key, pair.Value } })[0];
                    var condition = extra?.GetExtraCondition(pair);
                    dto.LOC = condition?.LOC ?? dto.LOC;
                    dto.LPN_ID = condition?.LPN_ID ?? dto.LPN_ID;
                    dto.CASE_ID = condition?.CASE_ID ?? dto.CASE_ID;
                    dto.TO_LPN_ID = toInvKey?.LPN_ID ?? dto.TO_LPN_ID;
                    dto.TO_CASE_ID = toInvKey?.CASE_ID ?? dto.TO_CASE_ID;
                    return dto;
                }).ToList();
                // The flag passed on is whether a target key was given. TO_LOC is then replaced on
                // each pick only when toInvKey carries a LOC.
                var picks = detailProcessor.GeneratePickDetail(waveStockups, toInvKey != null);
                picks.ForEach(p => p.TO_LOC = toInvKey?.LOC ?? p.TO_LOC);
                pickDetails.AddRange(picks);
            }
            return pickDetails;
        }

        public List<SyncResult> GetGeneratePickDetailResult() {
            // Returns the results collected by GeneratePickDetailByInv, or null if it has not run.
            return generatePickDetailResult;
        }

        /// <summary>
        /// 实际库存，最好做锁
        /// </summary>
        public List<ShippingPickDetailQueryDTO> GeneratePickDetailByInv(List<shipping_stockup_detail> stockupDatas, List<ShippingWaveStockupDTO> waveStockups, List<vinventory> invDatas, bool isForceMatching = false, List<string> ignoreFields = null , bool isForceThrowEx = false)
        {
            var pickDetails = new List<ShippingPickDetailQueryDTO>();
            var stockupData = stockupDatas.GroupBy(n => n.ORDER_LINE_ID);
            var orderDetails = relatedData.GetDetails(stockupData.Select(n => n.Key.Value).ToArray());
            if (Options == null || !Options.IsAlwaysKeepInvUsed)
            {
                detailProcessor.SkuAllocatedInvs = null;
            }
            // The result list is created on first use and keeps growing over later calls. Results
            // are collected only when isForceThrowEx is false.
            generatePickDetailResult = generatePickDetailResult ?? new List<SyncResult>();
            foreach (var item in stockupData)
            {
                var lineId = item.Key;
                detailProcessor.SetProcessData(orderDetails.FirstOrDefault(n => n.LINE_ID == lineId), true, true);
                detailProcessor.SetOptions(Options);
                // Each line receives only its own wave stock-up entries.
                pickDetails.AddRange(detailProcessor.GeneratePickDetailBySku(item.ToList(), waveStockups.Where(n => n.ORDER_LINE_ID == lineId).ToList(), invDatas, isForceMatching, ignoreFields, isForceThrowEx));
                if (!isForceThrowEx) {
                    generatePickDetailResult.AddRange(detailProcessor.GetGeneratePickDetailBySkuResult());  
                }
            }
            return pickDetails;
        }

        /// <summary>
        /// Applies the owner's stock-up detail default rules (StockupDetail) to the stock-up rows made
        /// in this run, with the order and the row's order line as rule sources (as the manual stock-up
        /// in OutboundInfoService does). Nothing happens when the owner has no rule settings.
        /// </summary>
        private void SetDataDefaultStockupDetail()
        {
            var stockups = StockupDetails;
            if (stockups.Count == 0) return;
            // The rule is resolved from the container for each run and initialised for the order's
            // owner; with no settings, the method ends.
            var rule = unity.Resolve<DataDefaultRule.DataDefaultRuleStockupDetailProcessor>();
            rule.Init(Order.OWNER_ID, null);
            if (!rule.HasSetting) return;
            var order = relatedData.BuildOrderDTO();
            foreach (var stockup in stockups)
            {
                // Order data is set again for every row. Order line data is set only when the row
                // has an ORDER_LINE_ID.
                rule.SetShippingOrderData(order);
                if (stockup.ORDER_LINE_ID.HasValue)
                {
                    rule.SetShippingOrderDetailData(relatedData.BuildOrderDetailDTONew(stockup.ORDER_LINE_ID.Value));
                }
                rule.SetShippingOrderStockupDetailData(stockup);
                rule.SetDataDefault(stockup);
            }
        }

        private void CheckHasStockups(List<shipping_stockup_detail> stockups)
        {
            // Throws a BusinessException when the query found no rows.
            if (stockups.Count == 0)
            {
                throw new BusinessException("备货信息为空或已完成");
            }
        }

        private List<shipping_stockup_detail> GetStockupDetails(string shippingOrderId, List<decimal?> lineIds)
        {
            // Rows in Stockup or Closed status are left out; rows in every other status are
            // returned.
            var completedStatus = new int[] { OrderStockupStatus.Stockup, OrderStockupStatus.Closed };
            var stockups = repo.GetByQuery<shipping_stockup_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(n.LINE_ID) && !completedStatus.Contains(n.STOCKUP_STATUS_SC));
            return stockups;
        }

        public List<shipping_stockup_detail> GetStockups()
        {
            return stockups;
        }

        public List<ShippingWaveStockupDTO> ToShippingWaveStockup(List<shipping_stockup_detail> stockups)
        {
            // PICKED_QTY becomes what is left to pick, STOCKUP_QTY minus PICKED_QTY; for example,
            // 10 stocked and 4 picked give 6.
            var details = WmsAutoMapper.Mapper.Map<List<shipping_stockup_detail>, List<ShippingWaveStockupDTO>>(stockups);
            foreach (var item in details)
            {
                item.PICKED_QTY = item.STOCKUP_QTY.GetValueOrDefault() - item.PICKED_QTY;
            }
            return details;
        }

        public List<ShippingWaveStockupDTO> ToShippingWaveStockup(Dictionary<shipping_stockup_detail, decimal> stockups)
        {
            var details = new List<ShippingWaveStockupDTO>();
            foreach (var item in stockups)
            {
                var detail = new ShippingWaveStockupDTO();
                WmsAutoMapper.Mapper.Map(item.Key, detail);
                // PICKED_QTY is taken from the dictionary value, not derived from the row.
                detail.PICKED_QTY = item.Value;
                details.Add(detail);
            }
            return details;
        }

        public void SetOrderOptions(ShippingOrderOptions options)
        {
            // Order options go to the base; StockupOptions in SetOptions go only to the line
            // processor.
            base.SetOptions(options);
        }

        public void SetOptions(StockupOptions options)
        {
            detailProcessor.SetOptions(options);
        }

        public void SetSkuStockupeds(Dictionary<string, List<shipping_stockup_detail>> skuStockupeds)
        {
            this.skuStockupeds = skuStockupeds;
        }

        public void SetAutoStockup()
        {
            detailProcessor.SetAutoStockup();
        }

        public void SetProcessData(List<shipping_pick_detail> pickDetails)
        {
            // Pick rows grouped by line (null line as 0) go to _pickDetails, and each pick with
            // its PICKED_QTY goes to the pick data. A null PICKED_QTY, or the same pick listed
            // twice, throws.
            _pickDetails = pickDetails.GroupBy(n => n.ORDER_LINE_ID).ToDictionary(n => n.Key.GetValueOrDefault(), n => n.ToList());
            SetProcessData(pickDetails.ToDictionary(n => n, n => n.PICKED_QTY.Value));
        }

        public void SetProcessData(Dictionary<shipping_pick_detail, decimal> pickDetails)
        {
            processPickDataDic = GenerateProcessData(pickDetails);
        }

        public void CancelPick(string id)
        {
            // Cancels the set picks for the order id. It registers the order's related data and
            // checks the order exists. For each line it sets up the line processor, the line's
            // given rows (skipping lines without any) and its existing stock-up rows, then cancels
            // each pick with its quantity. Without pick data set first, it does nothing.
            orderId = id;
            RelatedData.Register(orderId);
            CheckExist();
            if (processPickDataDic != null)
            {
                foreach (var item in processPickDataDic)
                {
                    var detail = item.Key;
                    detailProcessor.SetProcessData(detail, true, false, Order, IsAutoCommit);
                    if (processDataDic != null)
                    {
                        if (!processDataDic.ContainsKey(detail))
                        {
                            continue;
                        }
                        detailProcessor.SetStockupDetails(processDataDic[detail]);
                    }
                    detailProcessor.SetStockuped(relatedData.GetStockupDetails().Where(n => n.ORDER_LINE_ID == detail.LINE_ID).ToList());
                    foreach (var pick in item.Value)
                    {
                        detailProcessor.CancelPick(pick.Key, pick.Value);
                    }
                }
            }
        }

        public List<shipping_stockup_detail> GenerateProcessData(string orderId, List<decimal> lineIds)
        {
            // Returns all stock-up rows of the lines, whatever their status, unlike
            // GetStockupDetails.
            return repo.GetByQuery<shipping_stockup_detail>(a => a.SHIPPING_ORDER_ID == orderId && lineIds.Contains(a.LINE_ID));
        }

        public override IOutboundFlowProcessor DisabledAutoCommit()
        {
            // The line processor stops committing on its own and wraps its work in a unit of work
            // before the base switches this flow.
            detailProcessor.SetIsAutoCommit(false);
            detailProcessor.EnableUnitOfWorkWrap();
            return base.DisabledAutoCommit();
        }
    }
}

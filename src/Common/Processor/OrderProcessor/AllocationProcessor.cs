/*
 * Allocates stock to the lines of one shipping order by handing each line to a line-level
 * allocation processor and gathering the pick details it returns, and reverses allocation by
 * cancelling given picks. In Processor, BOM lines are first sized against LPN set counts in
 * CheckMathCaseAllocate. Main-component lines are allocated at once, while other component lines
 * are deferred and then allocated once per LPN, case and location group of the main component's
 * picks. Per-line quantities travel in lineIdData, explicit pick plans in processData and cancel
 * targets in _pickDetails, and ProcessDetails picks its lines from whichever of these is set.
 * Results build up in pickDetails and allocatedTotalQty, which the allocation check, the order
 * update and event logging read afterwards. Separate GenerateShippingPickDetails overloads split a
 * quantity over order lines against given inventory outside this flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using AutoMapper;
using SCM.Common.DTO.Infrastructure;
using SCM.Contract.ConvertBuilder;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Exceptions.Outbound;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using SCM.Contract.ExtendMethod;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Model.Repositories.WMS;
using SCM.WMS7.Domain.Services;
using SCM.WMS7.Service.Common.ProcessHook;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Service;
using SCM.Contract.Message;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using System.Data;
using static SCM.WMS7.DTO.AutoMapper;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    public partial class AllocationProcessor : OutboundFlowAbstratorProcessor
    {
        /// <summary>
        /// The line-level processor that every allocate, cancel and inventory-matching call goes
        /// through; only the constructor that takes a work context creates it.
        /// </summary>
        private Common.Processor.AllocationProcessor detailProcessor;

        /// <summary>
        /// Picks produced or cancelled in the current run, keyed by order line object. Reset
        /// replaces it with an empty map, and the deferred BOM pass reads the main component's
        /// entry to drive its component lines.
        /// </summary>
        private Dictionary<shipping_order_detail, List<shipping_pick_detail>> pickDetails;

        /// <summary>
        /// Order line view rows handed to the line processor as assignment data; the BOM code
        /// writes LPN ids, case, location and rule ids into them before a component line is
        /// allocated.
        /// </summary>
        private List<v_shipping_detail_list> vshippingdList;

        /// <summary>
        /// Sync results gathered from each line's allocation; Processor starts it empty, and
        /// GetProcessResult returns an empty list while it is still null.
        /// </summary>
        private List<SyncResult> processResult;

        public List<v_shipping_detail_list> vshippingdetailList
        {
            get { return vshippingdList; }
            set { vshippingdList = value; }
        }

        /// <summary>
        /// Explicit pick plans keyed by order line id. When set, AllocarteMian skips lines that
        /// have no entry and runs ManualExceute with the plan instead of rule-based allocation.
        /// </summary>
        private Dictionary<decimal, List<ShippingPickDetailQueryDTO>> processData;

        /// <summary>
        /// Quantity to allocate per order line id. A missing key makes AllocarteMian call
        /// SetAllocatedQty(null). When it is null, CheckMathCaseAllocate fills it for every
        /// processed line.
        /// </summary>
        private Dictionary<decimal, decimal?> lineIdData;

        /// <summary>
        /// Running total of quantity allocated, or released during cancel, across lines. Nothing in
        /// this class sets it back to zero, so it keeps adding across runs on the same instance.
        /// </summary>
        private decimal allocatedTotalQty;

        /// <summary>
        /// When true, the inventory-list overload of GenerateShippingPickDetails throws if total
        /// available quantity is below the requested quantity; a bool field starts false, so the
        /// check is off until SetIsCheckInvVaild(true).
        /// </summary>
        private bool _isCheckInvVaild;

        public AllocationProcessor()
        {
        }

        public AllocationProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            // The line allocation that this order processor hands each line to, as the other order processors do.
            detailProcessor = new Common.Processor.AllocationProcessor(unity);
        }

        public override int Step
        {
            get { return OrderOptionStep.Allocate; }
        }

        /// <summary>
        /// Flattens the picks of every line handled so far into one list. It depends on Reset
        /// having run, because pickDetails is null until then.
        /// </summary>
        public List<shipping_pick_detail> PickDetails
        {
            get
            {
                return this.pickDetails.SelectMany(n => n.Value).ToList();
            }
        }

        /// <summary>
        /// Chooses which lines this run handles: lines that have a pick plan, then lines that have
        /// picks to cancel, then lines that have a set quantity, then the base class's lines.
        /// Because processData is checked first, setting it overrides the other two.
        /// </summary>
        protected override List<shipping_order_detail> ProcessDetails
        {
            get
            {
                if (processData != null)
                {
                    return this.relatedData.GetDetails(this.processData.Keys.ToList());
                }

                if (_pickDetails != null)
                {
                    return this.relatedData.GetDetails(this._pickDetails.Keys.ToList());
                }

                if (this.lineIdData != null)
                {
                    return this.relatedData.GetDetails(this.lineIdData.Keys.ToList());
                }

                return base.ProcessDetails;
            }
        }

        /// <summary>
        /// Turns the available-quantity check in CheckInvVaild off, so GenerateShippingPickDetails
        /// may return fewer picks than asked for instead of throwing.
        /// </summary>
        public void AllowGenerateInsufficientInv()
        {
            this._isCheckInvVaild = false;
        }

        public void SetIsCheckInvVaild(bool isCheckInvVaild)
        {
            this._isCheckInvVaild = isCheckInvVaild;
        }

        /// <summary>
        /// Gives each run a fresh pickDetails map; allocatedTotalQty, lineIdData and processData
        /// are left as they are.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();
            this.pickDetails = new Dictionary<shipping_order_detail, List<shipping_pick_detail>>();
        }

        /// <summary>
        /// Drops the per-SKU record of inventory already used when the order id is empty or differs
        /// from the current one. During a batch commit the record is kept, so it spans every order
        /// in the batch.
        /// </summary>
        protected override void ResetWhenChange(string id)
        {
            if (String.IsNullOrEmpty(this.orderId) || id != this.orderId)
            {
                if (this.aiqc == null || !this.aiqc.IsBatchCommit)
                {
                    this.skuAllocatedInvs = null;
                }
            }
        }

        protected override void SetDetailProcessInventoryExecuteType(InventoryExecuteType inventoryExecuteType)
        {
            this.detailProcessor.InventoryExecuteType = inventoryExecuteType;
        }

        public void SetInvFitler(Func<shipping_order_detail, List<vinventory>, List<vinventory>> filter)
        {
            this.detailProcessor.InvFilter = filter;
        }

        /// <summary>
        /// SetLineIdData and this SetProcessData overload both write lineIdData, so each one sets
        /// per-line quantities, not a pick plan.
        /// </summary>
        public void SetLineIdData(Dictionary<decimal, decimal?> data)
        {
            this.lineIdData = data;
        }

        public void SetProcessData(Dictionary<decimal, decimal?> data)
        {
            this.lineIdData = data;
        }

        /// <summary>
        /// Allocation-specific options kept next to the base options; null until SetOptions, and
        /// every read through AllocationOptions tests for null first.
        /// </summary>
        private ShippingOrderAllocationOptions allocateOptions;

        private ShippingOrderAllocationOptions AllocationOptions
        {
            get
            {
                return allocateOptions;
            }
        }

        /// <summary>
        /// Stores the options in the base class and here, so AllocarteMian can read
        /// AllowPartAllocation and IsRecordAlreadyAllocateInvs.
        /// </summary>
        public void SetOptions(ShippingOrderAllocationOptions options)
        {
            base.SetOptions(options);
            allocateOptions = options;
        }

        /// <summary>
        /// Per SKU, the quantity already allocated from each inventory key built from lot,
        /// location, LPN and case. AllocarteMian passes it to the line processor for later lines of
        /// the same SKU. The property below creates it on first use.
        /// </summary>
        private Dictionary<string, Dictionary<string, decimal>> skuAllocatedInvs;

        private Dictionary<string, Dictionary<string, decimal>> SkuAllocatedInvs
        {
            get
            {
                if (this.skuAllocatedInvs == null)
                {
                    this.skuAllocatedInvs = new Dictionary<string, Dictionary<string, decimal>>();
                }
                return skuAllocatedInvs;
            }
        }

        /// <summary>
        /// Makes sure vshippingdetailList holds a view row for every BOM line being processed. If
        /// any row is missing, it queries the rows for all those lines and replaces just them,
        /// keeping rows for other lines. The query is awaited with .Result.
        /// </summary>
        private void SetBomOrderDetailViewData()
        {
            var lineIds = ProcessDetails.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU)).Select(s => s.LINE_ID).ToList();
            if (lineIds.Any())
            {
                // Example: the BOM lines are 3 and 4 and only the row for 3 is loaded, so 1 != 2
                // and the rows for both lines are queried again.
                if (this.vshippingdetailList == null || !this.vshippingdetailList.Any() || this.vshippingdetailList.Where(w => lineIds.Contains(w.LINE_ID)).Count() != lineIds.Count)
                {
                    var bomRows = this.Repo.GetByQueryAsync<v_shipping_detail_list>(q => q.SHIPPING_ORDER_ID == this.Order.SHIPPING_ORDER_ID && lineIds.Contains(q.LINE_ID)).Result;
                    this.vshippingdetailList = (this.vshippingdetailList ?? new List<v_shipping_detail_list>()).Where(w => !lineIds.Contains(w.LINE_ID)).Concat(bomRows).ToList();
                }
            }
        }

        /// <summary>
        /// Step order: wire shared related, rule and owner data and options into the line
        /// processor, then allocate each line, then allocate the deferred component lines by
        /// following their main component's picks. After that it requires a positive total, applies
        /// default-data rules to the new picks, and logs pick-created events.
        /// </summary>
        protected override void Processor()
        {
            this.processResult = new List<SyncResult>();

            this.detailProcessor.SetRelatedData(this.relatedData);
            this.detailProcessor.SetRuleData(_cacheRuleInfo);
            this.detailProcessor.SetOwnerData(this.ownerData);
            // The line processor is told to use its cache only when owner data was supplied.
            if (this.ownerData != null)
            {
                this.detailProcessor.UsedCache = true;
            }
            if (this.aiqc != null)
            {
                this.detailProcessor.SetOptions(this.aiqc);
            }

            List<shipping_order_detail> noCaseBomDetails = new List<shipping_order_detail>();

            // For a BOM line, CheckMathCaseAllocate stores its quantity in lineIdData. A
            // main-component line comes back with an empty list and is allocated here at once. Any
            // other component line comes back in the list and waits until its main component has
            // picks.
            foreach (var item in ProcessDetails)
            {
                if (!string.IsNullOrWhiteSpace(item.BOM_SKU))
                {
                    // Runs once per BOM line, but once the rows are present for all BOM lines the
                    // count check passes and the query is skipped.
                    SetBomOrderDetailViewData();
                    var noCaseAllocateDetail = CheckMathCaseAllocate(item, this.relatedData.GetStockupDetails().Where(w => w.ORDER_LINE_ID == item.LINE_ID).ToList());
                    if (noCaseAllocateDetail.Any())
                    {
                        noCaseBomDetails.AddRange(noCaseAllocateDetail);
                        continue;
                    }
                }
                this.AllocarteMian(item);
                // UpdateBomInfo changes LPN set counts only for lines whose SKU is listed for the
                // BOM in BomMainDetails, using the picks just recorded for this line.
                this.UpdateBomInfo(item);
            }


            if (noCaseBomDetails.Any())
            {
                // Each deferred component line is allocated once per distinct LPN, case and
                // location among the main component's picks, and those values are written into the
                // line's view row so the component is matched to the same place.
                foreach (var item in noCaseBomDetails)
                {
                    var mainBomDetail = this.BomMainDetails.First(f => f.BOM_ID == item.BOM_SKU);
                    var bomDetail = this.BomDetails.First(a => a.BOM_ID == item.BOM_SKU && a.COMPONENT_SKU_ID == item.SKU_ID);
                    var orderDetail = this.ProcessDetails.First(f => f.SKU_ID == mainBomDetail.COMPONENT_SKU_ID && f.BOM_SKU == item.BOM_SKU);
                    var vdetail = this.vshippingdList.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == item.LINE_ID);

                    vdetail.ALLOCATE_RULE_ID = orderDetail.ALLOCATE_RULE_ID;
                    vdetail.ROTATION_RULE_ID = orderDetail.ROTATION_RULE_ID;
                    // When the main component was not allocated in this run, its existing picks
                    // are loaded so there is still something to follow.
                    this.AddOrderPickDetails(orderDetail);
                    var picks = this.pickDetails[orderDetail];
                    if (picks != null && picks.Any())
                    {
                        foreach (var pur in picks.GroupBy(g => new { g.LPN_ID, g.CASE_ID, g.LOC }))
                        {
                            vdetail.LPN_ID = pur.Key.LPN_ID;
                            vdetail.CASE_ID = pur.Key.CASE_ID;
                            vdetail.LOC = pur.Key.LOC;

                            // Converts the main component's units into this component's units.
                            // Example: main BOM_QTY 2 and component BOM_QTY 3, with 4 units picked
                            // in this group, gives 4 / 2 * 3 = 6 units asked for this group. This
                            // replaces the quantity CheckMathCaseAllocate stored for the line.
                            lineIdData[item.LINE_ID] = pur.Sum(s => s.ALLOCATED_QTY) / mainBomDetail.BOM_QTY * bomDetail.BOM_QTY;

                            // AllocarteMian reads the quantity just stored in lineIdData and
                            // passes the view row just edited as assignment data; each pass
                            // appends to the line's entry in pickDetails.
                            this.AllocarteMian(item);
                        }
                    }
                }
            }
            // Throws if the total from every line, including deferred ones, is zero or less.
            CheckAllocation();
            this.SetDataDefaultStockupDetail();
            this.SendEventLog(this.pickDetails.SelectMany(x => x.Value).ToList());
        }

        /// <summary>
        /// 本次分配生成的拣货明细按货主的分配明细数据默认规则赋值（订单、订单行为规则来源）；无规则设置时不处理
        /// </summary>
        private void SetDataDefaultStockupDetail()
        {
            var picks = this.pickDetails.SelectMany(x => x.Value).ToList();
            if (picks.Count == 0) return;
            var rule = unity.Resolve<DataDefaultRule.DataDefaultRuleAllocationDetailProcessor>();
            rule.Init(Order.OWNER_ID, null);
            if (!rule.HasSetting) return;
            var order = relatedData.BuildOrderDTO();
            // The order DTO is built once and passed again for each pick; line data is set only
            // for picks that carry an order line id.
            foreach (var pick in picks)
            {
                rule.SetShippingOrderData(order);
                if (pick.ORDER_LINE_ID.HasValue)
                {
                    rule.SetShippingOrderDetailData(relatedData.BuildOrderDetailDTONew(pick.ORDER_LINE_ID.Value));
                }
                rule.SetShippingOrderAllocationDetailData(pick);
                rule.SetDataDefault(pick);
            }
        }

        /// <summary>
        /// 主件明细本次未分配时, 以其已有的拣货记录加入 pickDetails, 供配件按主件的拣货分配
        /// </summary>
        private void AddOrderPickDetails(shipping_order_detail orderDetail)
        {
            // Loads existing picks only when the line has no entry yet, so picks made earlier in
            // this run are never replaced.
            if (!this.pickDetails.ContainsKey(orderDetail))
            {
                this.pickDetails.Add(orderDetail, this.relatedData.GetPicks()
                    .Where(n => n.SHIPPING_ORDER_ID == orderDetail.SHIPPING_ORDER_ID && n.ORDER_LINE_ID == orderDetail.LINE_ID).ToList());
            }
        }

        /// <summary>
        /// Sets how much of a BOM line to allocate now and returns the line when it must wait for
        /// its main component. It throws when the BOM has no main component. For the main
        /// component, the quantity is capped by the complete sets free on LPNs. For any other
        /// component, it is capped by what the main component's allocated, picked and shipped
        /// quantity covers.
        /// </summary>
        private List<shipping_order_detail> CheckMathCaseAllocate(shipping_order_detail detail, List<shipping_stockup_detail> stockupDatas)
        {
            List<shipping_order_detail> noCaseAloocateDetails = new List<shipping_order_detail>();
            if (!this.BomMainDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.IS_MAIN_CONPONENT == "Y"))
            {
                throw new BusinessException(detail.BOM_SKU + C.R("BOM_NOT_MAIN_CONPONENT"));
            }
            var isMainConponent = this.BomMainDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.COMPONENT_SKU_ID == detail.SKU_ID && a.IS_MAIN_CONPONENT == "Y");

            if (this.lineIdData == null)
            {
                // With no per-line quantities given, every processed line gets the value
                // CommonMethod.GetDecReduce computes from its order, allocated, picked and shipped
                // quantities, so lines other than BOM ones still have an entry.
                this.lineIdData = this.ProcessDetails.ToDictionary(k => k.LINE_ID, v => (decimal?)CommonMethod.GetDecReduce(v.ORDER_QTY, v.ALLOCATED_QTY, v.PICKED_QTY, v.SHIPPED_QTY));
            }

            var bomDetail = this.BomDetails.First(a => a.BOM_ID == detail.BOM_SKU && a.COMPONENT_SKU_ID == detail.SKU_ID);

            if (isMainConponent)
            {
                // Only LPNs with at least one whole complete set not yet allocated are candidates,
                // and a line that names an LPN is limited to that LPN.
                var lpnBomDatas = this.LpnBomDatas.Where(w => w.BOM_ID == detail.BOM_SKU && Math.Floor((decimal)(w.COMPLETE_SET_QTY.GetValueOrDefault() - w.ALLOCATED_SET_QTY.GetValueOrDefault())) > 0);
                if (!CommonMethod.CheckIsNull(detail.LPN_ID))
                {
                    lpnBomDatas = lpnBomDatas.Where(w => w.LPN_ID == detail.LPN_ID).ToList();
                }
                var lpndis = lpnBomDatas.Select(s => s.LPN_ID).Where(w => !CommonMethod.CheckIsNull(w)).Distinct().ToList();
                var stockupStatus = new List<int> { 10, 20 };
                // Open stock-up per LPN, meaning stocked-up minus picked from this line's stock-up
                // rows in status 10 or 20. It is added back to each LPN's free count, so stock-up
                // made for this same line counts as available to it.
                var nowStockupQtyDic = stockupDatas.Where(w => lpndis.Contains(w.LPN_ID) && stockupStatus.Contains(w.STOCKUP_STATUS_SC)).GroupBy(g => g.LPN_ID).ToDictionary(k => k.Key, v => v.Sum(s => (s.STOCKUP_QTY.GetValueOrDefault() - s.PICKED_QTY.GetValueOrDefault())));

                // Free sets per LPN. Example: COMPLETE 5, ALLOCATED 1 and STOCKUP 2 give floor(2)
                // = 2, and with 1 open stock-up for this line that makes 3. LPNs whose result is
                // zero or less are dropped.
                Dictionary<lpn_bom, decimal> lpnDataDic = lpnBomDatas.Where(w => Math.Floor((decimal)(w.COMPLETE_SET_QTY.GetValueOrDefault() - w.ALLOCATED_SET_QTY.GetValueOrDefault() - w.STOCKUP_SET_QTY.GetValueOrDefault())) + (nowStockupQtyDic.ContainsKey(w.LPN_ID) ? nowStockupQtyDic[w.LPN_ID] : 0) > 0).ToDictionary(k => k, v => Math.Floor((decimal)(v.COMPLETE_SET_QTY.GetValueOrDefault() - v.ALLOCATED_SET_QTY.GetValueOrDefault() - v.STOCKUP_SET_QTY.GetValueOrDefault())) + (nowStockupQtyDic.ContainsKey(v.LPN_ID) ? nowStockupQtyDic[v.LPN_ID] : 0));
                var lpnSetQty = lpnDataDic.Values.Sum();

                List<lpn_bom> newLpnBomDatas = new List<lpn_bom>(lpnBomDatas);
                List<lpn_bom> canAllocateLpnBomDatas = new List<lpn_bom>();
                decimal needAllocatedSetQty = CommonMethod.GetDecReduce(detail.ORDER_QTY, detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY);
                // Whole sets needed, rounded up. Example: 7 units outstanding with BOM_QTY 2 gives
                // ceiling(3.5) = 4 sets.
                decimal needSetQty = Math.Ceiling(needAllocatedSetQty / bomDetail.BOM_QTY);
                // A subset of LPNs is chosen only when they hold more sets than needed.
                // CombinationSumMinLength gets the per-LPN free counts and the needed count, and
                // the values it returns choose the LPNs. Otherwise every candidate LPN is used.
                if (needSetQty < lpnSetQty)
                {
                    var putawayConverts = CommonMethod.CombinationSumMinLength(lpnDataDic.Values.ToArray(), needSetQty);
                    foreach (var item in putawayConverts)
                    {
                        // Each chosen value is mapped back to the first LPN not yet chosen whose
                        // remaining set count equals it.
                        var lpnBomData = lpnDataDic.First(w => w.Value == item && !canAllocateLpnBomDatas.Contains(w.Key)).Key;
                        canAllocateLpnBomDatas.Add(lpnBomData);
                        newLpnBomDatas.Remove(lpnBomData);
                    }
                }
                // When a subset was chosen, the free set count is worked out again over just those
                // LPNs.
                if (canAllocateLpnBomDatas.Any())
                {
                    lpnBomDatas = canAllocateLpnBomDatas;
                    lpnSetQty = lpnBomDatas.Sum(s => Math.Floor((decimal)(s.COMPLETE_SET_QTY.GetValueOrDefault() - s.ALLOCATED_SET_QTY.GetValueOrDefault() - s.STOCKUP_SET_QTY.GetValueOrDefault())) + (nowStockupQtyDic.ContainsKey(s.LPN_ID) ? nowStockupQtyDic[s.LPN_ID] : 0));
                }
                // The chosen LPN ids, joined with commas, go onto the line's view row, which
                // AllocarteMian later hands to the line processor as assignment data.
                this.vshippingdList.First(f => f.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID
                        && f.LINE_ID == detail.LINE_ID).LPN_ID = string.Join(',', lpnBomDatas.Select(s => s.LPN_ID).Where(w => !CommonMethod.CheckIsNull(w)).Distinct().ToArray());
                // Caps the quantity at the units the free sets hold. Example: 7 units needed, 3
                // sets with BOM_QTY 2 hold 6 units, so 6 is used. With 5 sets holding 10 units,
                // the full 7 is used.
                var putQty = needAllocatedSetQty >= lpnSetQty * bomDetail.BOM_QTY ? lpnSetQty * bomDetail.BOM_QTY : needAllocatedSetQty;
                // Zero means no LPN can supply a set for this line, which is raised as a business
                // error rather than allocating nothing.
                if (putQty == 0)
                {
                    throw new BusinessException(C.R("NOT_CAN_ALLOCATE_MATCHING_INFORMATION"));
                }
                // Adds or overwrites, so this BOM-limited quantity replaces the value from the
                // initial fill.
                if (!this.lineIdData.ContainsKey(detail.LINE_ID))
                {
                    this.lineIdData.Add(detail.LINE_ID, putQty);
                }
                else
                {
                    this.lineIdData[detail.LINE_ID] = putQty;
                }
            }
            else
            {
                // Example: main BOM_QTY 1 with 4 units allocated, picked or shipped gives 4 sets.
                // This component has BOM_QTY 2 and 2 units already, which is 1 set, so cha = (4 -
                // 1) * 2 = 6. A need of 8 is cut to 6. If the main has 0 sets, the full 8 is kept.
                var mainBomDetail = this.BomMainDetails.First(f => f.BOM_ID == detail.BOM_SKU);
                var orderDetail = this.ProcessDetails.First(w => w.BOM_SKU == detail.BOM_SKU && w.SKU_ID == mainBomDetail.COMPONENT_SKU_ID);
                decimal needAllocatedSetQty = CommonMethod.GetDecReduce(detail.ORDER_QTY, detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY);
                decimal canAllocatedSetQty = CommonMethod.GetDecPlus(orderDetail.ALLOCATED_QTY, orderDetail.PICKED_QTY, orderDetail.SHIPPED_QTY) / mainBomDetail.BOM_QTY;
                decimal allocatedDetailQty = CommonMethod.GetDecPlus(detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY) / bomDetail.BOM_QTY;
                decimal cha = (canAllocatedSetQty - allocatedDetailQty) * bomDetail.BOM_QTY;
                decimal putQty = canAllocatedSetQty > 0 && needAllocatedSetQty > cha ? cha : needAllocatedSetQty;
                if (putQty == 0)
                {
                    throw new BusinessException(C.R("NOT_CAN_ALLOCATE_MATCHING_INFORMATION"));
                }
                if (!this.lineIdData.ContainsKey(detail.LINE_ID))
                {
                    this.lineIdData.Add(detail.LINE_ID, putQty);
                }
                else
                {
                    this.lineIdData[detail.LINE_ID] = putQty;
                }
                // The line is returned for deferral; Processor later overwrites this quantity once
                // per pick group of the main component.
                noCaseAloocateDetails.Add(detail);
            }
            return noCaseAloocateDetails;
        }

        /// <summary>
        /// Converts a line's allocated units per LPN into sets and adds them to the LPN's allocated
        /// set count. When IsForward is true, which is the branch where the event logs register
        /// cancel codes, it subtracts them instead, not going below zero. Example: 6 units on an
        /// LPN with BOM_QTY 2 change the count by 3.
        /// </summary>
        private void UpdateBomInfo(shipping_order_detail detail)
        {
            if (string.IsNullOrWhiteSpace(detail.BOM_SKU))
            {
                return;
            }
            if (!this.BomMainDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.COMPONENT_SKU_ID == detail.SKU_ID))
            {
                return;
            }
            var bomDetail = this.BomMainDetails.First(f => f.BOM_ID == detail.BOM_SKU && f.COMPONENT_SKU_ID == detail.SKU_ID);
            // Needs an entry for the line in pickDetails; picks without an LPN are ignored.
            var lpnQtyDic = this.pickDetails[detail].Where(w => !CommonMethod.CheckIsNull(w.LPN_ID)).GroupBy(g => g.LPN_ID).ToDictionary(k => k.Key, v => v.Sum(s => s.ALLOCATED_QTY));

            var lpnDatas = this.LpnBomDatas.Where(w => w.BOM_ID == detail.BOM_SKU && lpnQtyDic.Keys.Contains(w.LPN_ID)).ToList();
            foreach (var item in lpnDatas)
            {
                decimal? putQty = lpnQtyDic[item.LPN_ID] / bomDetail.BOM_QTY;
                // The sums use nullable decimals, so an LPN whose ALLOCATED_SET_QTY is null stays
                // null.
                if (!IsForward)
                {
                    item.ALLOCATED_SET_QTY = item.ALLOCATED_SET_QTY + putQty;
                }
                else
                {
                    item.ALLOCATED_SET_QTY = item.ALLOCATED_SET_QTY - putQty;
                    if (item.ALLOCATED_SET_QTY < 0)
                    {
                        item.ALLOCATED_SET_QTY = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Allocates one order line and merges the result. With processData set, it runs a manual
        /// allocation from the given plan. Otherwise it passes assignment data, the line quantity,
        /// inventory already used by the same SKU and related data, then runs rule-based
        /// allocation. Afterwards it records picks, the running total, inventory use, the line
        /// timestamp and sync results.
        /// </summary>
        private void AllocarteMian(shipping_order_detail detail)
        {
            // Called before the line processor changes the line.
            RecordOrginalDetailInfo(detail);
            if (this.processData != null)
            {
                if (!this.processData.ContainsKey(detail.LINE_ID))
                {
                    // Returning here skips picks, totals and results for a line that has no plan.
                    return;
                }
                detailProcessor.SetProcessData(detail, true, false, this.Order, IsAutoCommit);
                detailProcessor.ManualExceute(this.processData[detail.LINE_ID]);
            }
            else
            {
                detailProcessor.SetProcessData(detail, true, false, this.Order, IsAutoCommit);
                if (vshippingdList != null)
                {
                    var asssignData = vshippingdList.FirstOrDefault(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID
                && n.LINE_ID == detail.LINE_ID);
                    detailProcessor.SetAssingData(asssignData);
                }

                if (this.lineIdData != null && this.lineIdData.ContainsKey(detail.LINE_ID))
                {
                    detailProcessor.SetAllocatedQty(this.lineIdData[detail.LINE_ID]);
                }
                else
                {
                    detailProcessor.SetAllocatedQty(null);
                }
                if (this.AllocationOptions != null && this.AllocationOptions.IsRecordAlreadyAllocateInvs)
                {
                    if (SkuAllocatedInvs.ContainsKey(detail.SKU_ID))
                    {
                        detailProcessor.SetAllocateInvs(SkuAllocatedInvs[detail.SKU_ID]);
                    }
                }
                detailProcessor.SetProcessRelatedData(null, null, null, null,
                    Owner, GetSku(
                        detail.SKU_ID), GetSkuRule(detail.SKU_ID), AllDetails,
                    OrderProcess, AllProcess, null, null, null);
                // Marks this as the last allocation only during a batch commit.
                detailProcessor.SetLastAllocate(aiqc != null && aiqc.IsBatchCommit);
                // 如果允许部分分配就不抛异常
                if (this.AllocationOptions != null && this.AllocationOptions.AllowPartAllocation)
                {
                    try
                    {
                        detailProcessor.Exceute();
                    }
                    catch (Exception ex)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
                    }
                }
                else
                {
                    detailProcessor.Exceute();
                }
            }

            // Appends when the line already has an entry, because the deferred BOM pass allocates
            // the same line several times.
            if (!this.pickDetails.ContainsKey(detail))
            {
                this.pickDetails.Add(detail, detailProcessor.PickDetails);
            }
            else
            {
                this.pickDetails[detail].AddRange(detailProcessor.PickDetails);
            }

            // This line's picks are added to the order total; a line that produced no picks adds
            // zero.
            allocatedTotalQty += detailProcessor.PickDetails.Sum(n => n.ALLOCATED_QTY.GetValueOrDefault());

            // Tests the order total, not this line's, so it logs only while nothing has been
            // allocated in the run so far.
            CheckAllocationInfoLog(detail);

            if (this.AllocationOptions != null
                && this.AllocationOptions.IsRecordAlreadyAllocateInvs
                && detailProcessor.PickDetails != null
                && detailProcessor.PickDetails.Any())
            {
                RecordAlreadyAllocateInvs(detail.SKU_ID, detailProcessor.PickDetails);
            }

            AppendDetailTimestamp(detail);

            this.processResult.AddRange(detailProcessor.GetProcessResult());
        }

        public decimal TotalAllocatedQty { get { return allocatedTotalQty; } }

        /// <summary>
        /// Adds this line's picks to the per-SKU record by inventory key. Example: two picks with
        /// the same lot, location, LPN and case of 3 and 2 add 5 to that key.
        /// </summary>
        private void RecordAlreadyAllocateInvs(string skuId, List<shipping_pick_detail> pickDetails)
        {
            if (!this.SkuAllocatedInvs.ContainsKey(skuId))
            {
                this.SkuAllocatedInvs.Add(skuId, new Dictionary<string, decimal>());
            }
            var skuRecord = this.SkuAllocatedInvs[skuId];
            foreach (var item in pickDetails.GroupBy(n => CommonMethod.GenerateUniqueKey(n.LOT, n.LOC, n.LPN_ID, n.CASE_ID)))
            {
                if (!skuRecord.ContainsKey(item.Key))
                {
                    skuRecord.Add(item.Key, 0);
                }
                skuRecord[item.Key] += item.Sum(n => n.ALLOCATED_QTY).GetValueOrDefault();
            }
        }

        private void CheckAllocationInfoLog(shipping_order_detail detail)
        {
            if (allocatedTotalQty <= 0)
            {
                Quantum.FrameWorkCore.Log.LogEx.LogInfo(
                    $"自动分配,发货订单：{detail.SHIPPING_ORDER_ID},行号:{detail.LINE_ID},分配失败.");
            }
        }

        private void CheckAllocation()
        {
            if (allocatedTotalQty <= 0)
            {
                throw new BusinessException(C.R("Processor_OrderProcessor_000001"));
            }

        }

        /// <summary>
        /// Hands the running total to the line processor to update the order. The SendMessageToOMS
        /// call is made here unless options ask for sequenced sending, in which case SaveOtherInfo
        /// makes it, so one of the two paths sends it.
        /// </summary>
        protected override void UpdateOrderInfo()
        {
            detailProcessor.SkipStep = this.SkipStep;
            detailProcessor.UpdateOrderInfo(allocatedTotalQty, 0);
            if (this.Options == null || !this.Options.IsSendMessageEnableSequence)
            {
                detailProcessor.SendMessageToOMS();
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
        /// Registers the create-pick-task or cancel-pick-task event code depending on direction,
        /// then saves one mapped message per pick under the order id.
        /// </summary>
        private void SendEventLog(List<shipping_pick_detail> pickTaskDetails)
        {
            if (!IsForward)
            {
                MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_CREATE_PICK_TASK);
            }
            else
            {
                MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_CANCEL_PICK_TASK);
            }
            foreach (var item in pickTaskDetails)
            {
                MessageTool.SaveStandardPostEventLog(WmsAutoMapper.Mapper.Map<shipping_pick_detail, ShippingPickDetailMessageDTO>(item), orderId);
            }
        }

        /// <summary>
        /// Order-level allocate or cancel event. Order, transport, partner and UDF data are mapped
        /// onto one DTO in that order, so a later map may overwrite members an earlier one set.
        /// </summary>
        protected override void SendEventLog()
        {
            if (!IsForward)
            {
                MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_ALLOCATE);
            }
            else
            {
                MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_CANCEL_ALLOCATE);
            }
            var orderDTO = new ShippingOrderEditDTO();
            AutoMapperTool.Map(this.Order, orderDTO);
            AutoMapperTool.Map(this.GetTransport(), orderDTO);
            AutoMapperTool.Map(this.GetParter(), orderDTO);
            AutoMapperTool.Map(this.GetUdf(), orderDTO);

            MessageTool.SaveStandardPostEventLog(orderDTO, orderId);
        }

        /// <summary>
        /// Builds the pick plan by order line id; plan rows with a null line id all fall under key
        /// 0.
        /// </summary>
        public void SetProcessData(List<ShippingPickDetailQueryDTO> processData)
        {
            this.processData = processData.GroupBy(n => n.ORDER_LINE_ID).ToDictionary(n => n.Key.GetValueOrDefault(), n => n.ToList());
        }

        public void SetWavePickTask(bool isWavePickTask)
        {
            this.detailProcessor.SetWavePickTask(isWavePickTask);
        }

        /// <summary>
        /// Only builds and returns options; the caller must still pass them to SetOptions.
        /// </summary>
        public ShippingOrderAllocationOptions InitOptions()
        {
            return new ShippingOrderAllocationOptions() { IsRecordAlreadyAllocateInvs = true, IsNotReloadDetail = true, IsUpdateOrderNotBySql = true };
        }

        /// <summary>
        /// Picks to cancel keyed by order line id, with null ids under 0; CancelProcessor and
        /// CancelAllocateMain index it by line.
        /// </summary>
        private Dictionary<decimal, List<shipping_pick_detail>> _pickDetails;

        public void SetProcessData(List<shipping_pick_detail> pickDetails)
        {
            this._pickDetails = pickDetails.GroupBy(n => n.ORDER_LINE_ID).ToDictionary(n => n.Key.GetValueOrDefault(), n => n.ToList());
        }

        /// <summary>
        /// Cancels the allocation of the picks with these PICK_IDs: per shipping order, its picks
        /// are set as the process data and the order's allocation is cancelled (Cancel). The
        /// caller commits (auto-commit is off on this processor when it commits itself).
        /// </summary>
        public void RemoveAllocated(List<string> pickIds)
        {
            if (pickIds == null || pickIds.Count == 0) return;
            var picks = repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));
            foreach (var orderPicks in picks.GroupBy(n => n.SHIPPING_ORDER_ID))
            {
                // _pickDetails is replaced for each order before Cancel, so each order's cancel
                // sees only its own picks.
                SetProcessData(orderPicks.ToList());
                Cancel(orderPicks.Key);
            }
        }

        /// <summary>
        /// Quantity to release per pick. When set, cancels use these amounts instead of each pick's
        /// full ALLOCATED_QTY, and every pick being cancelled must be a key.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> pickDatas;

        public void SetProcessData(Dictionary<shipping_pick_detail, decimal> pickDetails)
        {
            this.pickDatas = pickDetails;
            this.SetProcessData(pickDetails.Keys.ToList());
        }


        /// <summary>
        /// For each line with picks to cancel, it records original info and works out the quantity
        /// released, from pickDatas or from the full allocated quantities. The line processor then
        /// cancels the picks, the quantity is added to the total, the picks are merged and LPN set
        /// counts are reversed. Example: picks of 5 and 3 with no pickDatas add 8. Events are then
        /// logged for every cancelled pick.
        /// </summary>
        protected override void CancelProcessor()
        {
            detailProcessor.SetRelatedData(this.relatedData);
            if (this.aiqc != null)
            {
                this.detailProcessor.SetOptions(this.aiqc);
            }
            foreach (var item in this.ProcessDetails)
            {
                // Needs _pickDetails to be set beforehand by a SetProcessData overload that takes
                // picks.
                if (this._pickDetails.ContainsKey(item.LINE_ID))
                {
                    RecordOrginalDetailInfo(item);
                    var pickDetails = this._pickDetails[item.LINE_ID];
                    decimal allocateQty = 0;
                    Dictionary<shipping_pick_detail, decimal> exPickDatas = null;
                    if (pickDatas != null)
                    {
                        exPickDatas = pickDetails.ToDictionary(n => n, n => pickDatas[n]);
                        allocateQty = exPickDatas.Sum(n => n.Value);
                    }
                    else
                    {
                        allocateQty = pickDetails.Sum(n => n.ALLOCATED_QTY).GetValueOrDefault();
                    }

                    detailProcessor.SetProcessData(item, true, false, this.Order, IsAutoCommit);
                    if (exPickDatas != null)
                    {
                        this.detailProcessor.SetPickDetailDic(exPickDatas);
                    }

                    detailProcessor.Cancel(pickDetails);
                    allocatedTotalQty += allocateQty;
                    AppendDetailTimestamp(item);
                    if (!this.pickDetails.ContainsKey(item))
                    {
                        this.pickDetails.Add(item, pickDetails);
                    }
                    else
                    {
                        // Merges by PICK_ID so a pick already recorded for the line is not added
                        // twice.
                        var nowPickIds = this.pickDetails[item].Select(s => s.PICK_ID).ToList();
                        this.pickDetails[item].AddRange(pickDetails.Where(w => !nowPickIds.Contains(w.PICK_ID)).ToList());
                    }
                    UpdateBomInfo(item);
                }
            }
            SendEventLog(this._pickDetails.SelectMany(n => n.Value).ToList());
        }

        /// <summary>
        /// Cancels one line the same way as the loop in CancelProcessor, but without merging into
        /// pickDetails or changing LPN set counts.
        /// </summary>
        private void CancelAllocateMain(shipping_order_detail detail)
        {
            if (!this._pickDetails.ContainsKey(detail.LINE_ID))
            {
                return;
            }
            RecordOrginalDetailInfo(detail);
            var pickDetails = this._pickDetails[detail.LINE_ID];
            decimal allocateQty = 0;
            Dictionary<shipping_pick_detail, decimal> exPickDatas = null;
            if (pickDatas != null)
            {
                exPickDatas = pickDetails.ToDictionary(n => n, n => pickDatas[n]);
                allocateQty = exPickDatas.Sum(n => n.Value);
            }
            else
            {
                allocateQty = pickDetails.Sum(n => n.ALLOCATED_QTY).GetValueOrDefault();
            }

            detailProcessor.SetProcessData(detail, true, false, this.Order, IsAutoCommit);
            if (exPickDatas != null)
            {
                this.detailProcessor.SetPickDetailDic(exPickDatas);
            }

            detailProcessor.Cancel(pickDetails);
            allocatedTotalQty += allocateQty;
            AppendDetailTimestamp(detail);
        }

        /// <summary>
        /// Queries inventory with the given filter, reports total available through the out
        /// parameter, and splits at most that much over the lines in order. Each line takes its
        /// outstanding need, and the last line takes what remains. Returns an empty list when the
        /// quantity, the inventory or its availability is zero or less.
        /// </summary>
        public List<ShippingPickDetailQueryDTO> GenerateShippingPickDetails(List<shipping_order_detail> details, System.Linq.Expressions.Expression<Func<vinventory, bool>> matchInventory, decimal allocatedQty, out decimal inventoryAvailableQty)
        {
            inventoryAvailableQty = 0;
            List<ShippingPickDetailQueryDTO> result = new List<ShippingPickDetailQueryDTO>();
            if (allocatedQty <= 0)
            {
                return result;
            }
            var invs = repo.GetByQueryAsync<vinventory>(matchInventory).Result;
            if (invs == null || !invs.Any())
            {
                return result;
            }
            inventoryAvailableQty = invs.Sum(x => x.AVAILABLE_QTY.GetValueOrDefault());

            if (inventoryAvailableQty <= 0)
            {
                return result;
            }

            // Example: asking for 10 with 7 available starts with 7 to hand out.
            var remainQty = allocatedQty > inventoryAvailableQty ? inventoryAvailableQty : allocatedQty;
            var lastDetail = details.Last();
            foreach (var dItem in details)
            {
                detailProcessor.SetProcessData(dItem, true, true);
                decimal needQty = (dItem.ORDER_QTY - dItem.ALLOCATED_QTY - dItem.PICKED_QTY - dItem.SHIPPED_QTY).GetValueOrDefault();
                // Example with 10 to hand out and lines needing 3, 4 and 5: the first takes 3,
                // leaving 7, the second takes 4, leaving 3, and the last takes the remaining 3.
                // With 20 to hand out, the last line would take 13, more than its own need.
                if (dItem == lastDetail)
                {
                    needQty = remainQty;
                }
                if (needQty == 0)
                {
                    continue;
                }

                if (remainQty < needQty)
                {
                    needQty = remainQty;
                    remainQty = 0;
                }
                else
                {
                    remainQty -= needQty;
                }
                result.AddRange(detailProcessor.MatchInventory(invs, ref needQty));
                if (remainQty == 0)
                {
                    break;
                }
            }

            return result;
        }

        public List<ShippingPickDetailQueryDTO> GenerateShippingPickDetails(List<shipping_order_detail> details, List<vinventory> invs, decimal allocatedQty, bool isRecoveryInvQty = false)
        {
            // Rows with no available quantity are dropped first, so the restore snapshot and both
            // checks cover only rows that had stock; CheckInv then throws when none remain.
            invs = invs.Where(n => n.AVAILABLE_QTY > 0).ToList();
            Dictionary<vinventory, decimal> invQtyDic = null;
            if (isRecoveryInvQty)
            {
                // Snapshot of each row's available quantity, used below to undo any change made to
                // the rows during matching.
                invQtyDic = invs.ToDictionary(n => n, n => n.AVAILABLE_QTY.Value);
            }
            CheckInv(invs);
            CheckInvVaild(invs, allocatedQty);
            List<ShippingPickDetailQueryDTO> result = new List<ShippingPickDetailQueryDTO>();
            if (allocatedQty > 0)
            {
                var remainQty = allocatedQty;
                var lastDetail = details.Last();
                foreach (var dItem in details)
                {
                    detailProcessor.SetProcessData(dItem, true, true);
                    // Same split as the filter-based overload, with the last line absorbing
                    // whatever remains.
                    decimal needQty = (dItem.ORDER_QTY - dItem.ALLOCATED_QTY - dItem.PICKED_QTY - dItem.SHIPPED_QTY).GetValueOrDefault();
                    if (dItem == lastDetail)
                    {
                        needQty = remainQty;
                    }
                    if (needQty == 0)
                    {
                        continue;
                    }

                    if (remainQty < needQty)
                    {
                        needQty = remainQty;
                        remainQty = 0;
                    }
                    else
                    {
                        remainQty -= needQty;
                    }
                    // Only rows whose AVAILABLE_QTY is still above zero at this point are offered
                    // to each line.
                    result.AddRange(detailProcessor.MatchInventory(invs.Where(w => w.AVAILABLE_QTY > 0).ToList(), ref needQty));
                    if (remainQty == 0)
                    {
                        break;
                    }
                }
            }
            // Restores every row's AVAILABLE_QTY to its value before matching, so the caller's
            // inventory list is left as it was given.
            if (isRecoveryInvQty)
            {
                foreach (var item in invs)
                {
                    item.AVAILABLE_QTY = invQtyDic[item];
                }
            }

            return result;
        }

        /// <summary>
        /// Example: 8 available against 10 requested throws with both numbers; it does nothing
        /// while the check is off.
        /// </summary>
        private void CheckInvVaild(List<vinventory> invs, decimal allocatedQty)
        {
            if (!this._isCheckInvVaild)
            {
                return;
            }
            if (invs.Sum(n => n.AVAILABLE_QTY) < allocatedQty)
            {
                throw new BusinessException(string.Format(C.R("库存可用量[{0}]小于分配数量[{1}]"), invs.Sum(n => n.AVAILABLE_QTY), allocatedQty));
            }
        }

        private void CheckInv(List<vinventory> invs)
        {
            if (invs.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("库存为空,无法分配")));
            }
        }

        /// <summary>
        /// Turns auto-commit off in the line processor too and has it wrap its work in a unit of
        /// work, so neither level commits on its own.
        /// </summary>
        public override IOutboundFlowProcessor DisabledAutoCommit()
        {
            detailProcessor.SetIsAutoCommit(false);
            detailProcessor.EnableUnitOfWorkWrap();
            return base.DisabledAutoCommit();
        }

        public List<SyncResult> GetProcessResult()
        {
            return processResult ?? new List<SyncResult>();
        }

        /// <summary>
        /// 一条分配结果在一个订单明细上的拣货数据: 库存的批次、库位、LPN、箱号, 明细的单号、行号、货品、包装, 分配数量
        /// </summary>
        private ShippingPickDetailQueryDTO GenerateShippingPickDetail(shipping_order_detail detail, AllocateResultData item, decimal allocatedQty)
        {
            var inv = item.Inv;
            return new ShippingPickDetailQueryDTO
            {
                ORDER_STATUS_SC = OrderStatus.New.ToString(),
                ALLOCATED_QTY = allocatedQty,
                LOC = inv.LOC,
                LOT = inv.LOT,
                KEY_LOT = inv.KEY_LOT,
                LPN_ID = inv.LPN_ID,
                CASE_ID = inv.CASE_ID,
                WH_ID = detail.WH_ID,
                SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID,
                ORDER_LINE_ID = detail.LINE_ID,
                OWNER_ID = detail.OWNER_ID,
                SKU_ID = detail.SKU_ID,
                SKU_NAME = detail.SKU_NAME,
                PACK_ID = detail.PACK_ID,
                PACK_QTY = detail.PACK_QTY.GetValueOrDefault(),
                UOM_ID = detail.UOM_ID,
                EA_UOM_ID = detail.EA_UOM_ID
            };
        }

        /// <summary>
        /// Spreads each allocation result's quantity over order lines in order, filling a line's
        /// CanAllocateQty before moving to the next. The list must not be empty, and CanAllocateQty
        /// values on the inputs are lowered. Example: lines taking 4 and 3 with results of 5 and 4
        /// give line one 4 and line two 1 from the first result, then 4 from the second. That
        /// totals 5 on line two, because the last line takes any remainder without a limit.
        /// </summary>
        public List<ShippingPickDetailQueryDTO> GenerateShippingPickDetails(List<AllocateOrderInfo> orderDetailInfos, List<AllocateResultData> allocationDatas)
        {
            List<ShippingPickDetailQueryDTO> result = new List<ShippingPickDetailQueryDTO>();

            // 订单明细下标
            int orderIndex = 0;

            // 订单最后一个明细信息
            var lastOrderInfo = orderDetailInfos[orderDetailInfos.Count - 1];

            foreach (var item in allocationDatas)
            {
                var remainQty = item.AllocatedQty;
                while (remainQty > 0)
                {
                    // 订单明细信息
                    var detailInfo = orderDetailInfos[orderIndex];

                    // 分配数量
                    var allocateQty = Math.Min(remainQty, detailInfo.CanAllocateQty);

                    // A line with no room left is skipped, unless it is the last, which then takes
                    // the whole remainder.
                    if (allocateQty <= 0)
                    {
                        if (orderIndex < orderDetailInfos.Count - 1)
                        {
                            orderIndex++;
                            continue;
                        }
                        allocateQty = remainQty;
                    }
                    // The last line's CanAllocateQty is never lowered, and it always takes the
                    // full remainder.
                    if (detailInfo != lastOrderInfo)
                    {
                        detailInfo.CanAllocateQty -= allocateQty;
                    }
                    else
                    {
                        allocateQty = remainQty;
                    }

                    remainQty -= allocateQty;

                    if (detailInfo.CanAllocateQty == 0 && orderIndex < orderDetailInfos.Count - 1)
                    {
                        orderIndex++;
                    }
                    result.Add(GenerateShippingPickDetail(detailInfo.OrderDetail, item, allocateQty));
                }
            }
            return result;
        }




        /// <summary>
        /// Does nothing without UDF settings; otherwise Extend is given the settings and the PICK_
        /// prefix.
        /// </summary>
        private void SetUdf(ShippingPickDetailQueryDTO pick, UDFSettingDTO udf)
        {
            if (udf == null) return;
            pick.Extend(udf, "PICK_");
        }

        /// <summary>
        /// The hook is set on the line processor, not on this order-level processor.
        /// </summary>
        public void SetDetailHook(IOutboundProcessorHook hook)
        {
            this.detailProcessor.SetHook(hook);
        }
    }
}

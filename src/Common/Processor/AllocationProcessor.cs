/*
 * Allocates stock to one shipping order line and cancels such allocations. It turns matched
 * inventory rows into shipping_pick_detail records, moves their stock into the allocated state and
 * updates the allocated totals of the line and the order. Exceute resolves the allocation rule,
 * runs each rule line's inventory query, trims the rows, matches them against the open quantity
 * with MatchInventory and passes the result to ManualExceute, which writes the picks.
 * DetialExceute is a separate path that builds picks per rule line with pack-level and
 * ALLOCATE_CONTROL handling and logs each decision under an order-line key. CancelAll, Cancel and
 * ReviewCancelAllocate release stock and then reduce or delete picks, with UpdateDetail and
 * UpdateOrderInfo applying the summed quantity in memory or by SQL. IsForward false means
 * allocating and IsForward true means releasing.
 */
using SCM.WMS7.Service.Common.Cache;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ValueProvider;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Common.Processor
{
    public partial class AllocationProcessor : OutboundProcessor
    {
        /// <summary>
        /// Defaults to true. When false, a shortfall that Exceute may not leave returns quietly
        /// instead of throwing, and CheckMatchInventory accepts an empty match. Reset leaves it as
        /// set.
        /// </summary>
        private bool IsLastAllocate = true;
        
        /// <summary>
        /// Reset does not clear it, so a quantity set with SetAllocatedQty keeps overriding the
        /// computed open quantity for later Exceute calls until it is set back to null.
        /// </summary>
        private decimal? detailAllocatedQty;
        /// <summary>
        /// Picks written or cancelled by the last ManualExceute, DetialExceute or CancelAllocate
        /// call; UpdateOrderInfo sums them for the order total and PickDetails exposes them.
        /// </summary>
        private List<shipping_pick_detail> _pickDetails;
        /// <summary>
        /// When true, MatchInventory only considers inventory rows whose AVAILABLE_QTY alone covers
        /// the whole remaining quantity.
        /// </summary>
        private bool isMatchSignleInv;
        private bool isSkipNoInventory;
        private bool isCheckSkuExceed;
        /// <summary>
        /// 波次分配拣货用的
        /// </summary>
        private bool isWavePickTask;
        /// <summary>
        /// Maps each pick to the quantity to cancel from it. When set, UpdateDetail,
        /// UpdateOrderInfo and CancelAllocate use these amounts instead of the picks'
        /// ALLOCATED_QTY, so every pick passed in must be a key or the dictionary lookup throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> _pickDetailsDic;
        private InventoryRestrictDTO inventoryRestrict;

        /// <summary>
        /// Applied last to each rule line's rows in Exceute, after the reserved-stock trim and the
        /// customized processes, so it sees the rows exactly as they will be matched.
        /// </summary>
        private Func<shipping_order_detail, List<vinventory>, List<vinventory>> invFilter;
        /// <summary>
        /// Built by BuildProcessResult near the end of each Exceute; null before the first run,
        /// which GetProcessResult turns into an empty list.
        /// </summary>
        private List<SyncResult> processResult;
        private decimal? wavePickTaskUnpickedQty;
        private v_shipping_detail_list vshippdetail;
        /// <summary>
        /// Stock already taken by other allocations, keyed by CommonMethod.GenerateUniqueKey of
        /// LOT, LOC, LPN_ID and CASE_ID, with the quantity to hold back; FilterAllocatedInvs
        /// subtracts it from each query's rows.
        /// </summary>
        private Dictionary<string, decimal> _allocateInvsDic;
        /// <summary>
        /// 传入后就会直接使用该分配量 而不是 订单量-已分配量-已拣配-已发运
        /// </summary>
        /// <param name="detailAllocatedQty"></param>
        public void SetAllocatedQty(decimal? detailAllocatedQty)
        {
            this.detailAllocatedQty = detailAllocatedQty;
        }

        public void SetLastAllocate(bool lastAllocate)
        {
            IsLastAllocate = lastAllocate;
        }

        /// <summary>SetProcessData with whether this is the last allocation (SetLastAllocate).</summary>
        public void SetProcessData(shipping_order_detail detail, bool isEndProcess, bool isUpdateOrder, bool isLastAllocate)
        {
            SetLastAllocate(isLastAllocate);
            SetProcessData(detail, isEndProcess, isUpdateOrder);
        }
        /// <summary>
        /// 是否使用外部传入的 detailAllocatedQty
        /// </summary>
        private bool IsAssignAllocatedQty => detailAllocatedQty.HasValue;

        /// <summary>
        /// Turns off the single-row restriction in MatchInventory, so one line can be covered by
        /// several inventory rows.
        /// </summary>
        public void AutoAllocatedSingleInv()
        {
            isMatchSignleInv = false;
        }
        public AllocationProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity) { }

        protected override string Description => C.R("Processor_000001");

        protected override int Step => OrderOptionStep.Allocate;

        /// <summary>
        /// Never null: before any run or after Reset it returns a new empty list, which is not
        /// stored.
        /// </summary>
        public List<shipping_pick_detail> PickDetails => _pickDetails ?? new List<shipping_pick_detail>();

        /// <summary>
        /// Null when the options are absent or of another type. Callers then see partial allocation
        /// as allowed and find no rule or rotation override.
        /// </summary>
        private ShippingOrderAllocationOptions AllocationOptions => _options as ShippingOrderAllocationOptions;
        public Func<shipping_order_detail, List<vinventory>, List<vinventory>> InvFilter { get => invFilter; set => invFilter = value; }
        /// <summary>
        /// The options' IsSkipNoInventory wins when it has a value; otherwise the value last
        /// assigned here is used, false by default. The setter only changes the fallback, so it has
        /// no effect while the options carry a value.
        /// </summary>
        public bool IsSkipNoInventory { get => AllocationOptions == null || !AllocationOptions.IsSkipNoInventory.HasValue ? isSkipNoInventory : AllocationOptions.IsSkipNoInventory.Value; set => isSkipNoInventory = value; }
        /// <summary>
        /// The view row set here replaces Detail as the stock object passed to PublicAllocateFunc
        /// in Exceute; Reset clears it.
        /// </summary>
        public void SetAssingData(v_shipping_detail_list vshippingdetaillist)
        {
            vshippdetail = vshippingdetaillist;
        }
        /// <summary>
        /// Clears the picks, the cancel amounts, the reserved-stock map, the restrict data and the
        /// assigned view, so none carries into the next line. detailAllocatedQty, IsLastAllocate
        /// and the boolean switches are kept.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();
            _pickDetails = null;
            inventoryRestrict = null;
            vshippdetail = null;
            _pickDetailsDic = null;
            _allocateInvsDic = null;
        }

        internal void SetAllocateInvs(Dictionary<string, decimal> dictionaries)
        {
            _allocateInvsDic = dictionaries;
        }

        public void SetCheckSkuExceed(bool isCheckSkuExceed)
        {
            this.isCheckSkuExceed = isCheckSkuExceed;
        }

        /// <summary>
        /// Runs after the line's quantities are updated. The ceiling is SOD_UDF5 parsed as a number
        /// (0 when empty or not numeric), raised by the SKU's SURPLUS_FACTOR. For example, 100 with
        /// factor 0.1 gives 110, and allocated plus picked plus shipped of 115 then throws. With
        /// the switch off nothing is checked.
        /// </summary>
        private void CheckSkuExceed()
        {
            if (isCheckSkuExceed)
            {
                decimal value = default(decimal);
                if (!string.IsNullOrEmpty(Udf.SOD_UDF5))
                {
                    decimal.TryParse(Udf.SOD_UDF5, out value);
                }

                value += value * Sku.SURPLUS_FACTOR.GetValueOrDefault();

                if (value < CommonMethod.GetDecPlus(_detail.ALLOCATED_QTY, _detail.PICKED_QTY, _detail.SHIPPED_QTY))
                {
                    throw new BusinessException(string.Format("{0},{1}," + C.R("Processor_000002") + "," + C.R("Processor_000003") + ":{2}", _detail.SHIPPING_ORDER_ID, _detail.LINE_ID, value));
                }
            }
        }

        /// <summary>
        /// Adds SYS-10054 to the base setting ids; DetialExceute reads that owner setting through
        /// _sysSetting to decide whether its diff-quantity checks apply.
        /// </summary>
        protected override string[] GenerateSysIds()
        {
            var sysIds = base.GenerateSysIds().ToList();
            sysIds.Add("SYS-10054");
            return sysIds.ToArray();
        }

        /// <summary>
        /// Records only a shortfall: with surplusQty 0 the list stays empty, otherwise it holds one
        /// entry with IS_OK N and ExcessQty set to the quantity left unallocated.
        /// </summary>
        private void BuildProcessResult(decimal surplusQty)
        {
            this.processResult = new List<SyncResult>();
            if (surplusQty > 0)
            {
                processResult.Add(new SyncResult
                {
                    DATA_ID = Detail.SHIPPING_ORDER_ID,
                    DATA_LINE_ID = Detail.LINE_ID.ToString(),
                    DATA = Detail,
                    IS_OK = "N",
                    ExcessQty = surplusQty
                });
            }
        }
        public List<SyncResult> GetProcessResult()
        {
            return this.processResult ?? new List<SyncResult>();
        }
        /// <summary>
        /// Computes the open quantity and resolves the rule, then collects matched pick rows across
        /// rule lines until the quantity is covered. It then applies the partial-allocation and
        /// empty-match rules and hands the rows to ManualExceute, which writes them.
        /// </summary>
        public override void Exceute()
        {
            CheckExist();

            decimal totalQty;
            if (!IsAssignAllocatedQty)
            {
                // Open quantity is ORDER_QTY less allocated, picked, shipped and unpicked wave
                // task quantity; for example 100 - 30 - 20 - 0 - 10 gives 40. A null term makes
                // the whole sum null, GetValueOrDefault turns that into 0, and CheckAllocatedQty
                // then rejects it.
                totalQty = (Detail.ORDER_QTY - Detail.ALLOCATED_QTY - Detail.PICKED_QTY - Detail.SHIPPED_QTY - WavePickTaskUnpickedQty).GetValueOrDefault();
            }
            else
            {
                totalQty = detailAllocatedQty.Value;
            }

            // Stops before any rule lookup when nothing is left to allocate, including an assigned
            // quantity of zero or less.
            CheckAllocatedQty(totalQty);

            CheckAssignRuleExists();

            List<ShippingPickDetailQueryDTO> shippingPickDetailList = new List<ShippingPickDetailQueryDTO>();
            object stockObject = Detail;
            if (vshippdetail != null)
            {
                stockObject = vshippdetail;
            }
            var skuId = Detail.SKU_ID;
            var allocateRuleId = Detail.ALLOCATE_RULE_ID;

            // Rule precedence is the options' AllocateRuleId, then the line's ALLOCATE_RULE_ID,
            // then the SKU rule, and finally the owner's rule. The result stays local, so the
            // line's own ALLOCATE_RULE_ID is not changed here.
            if (this.AllocationOptions != null && !string.IsNullOrEmpty(this.AllocationOptions.AllocateRuleId))
            {
                allocateRuleId = this.AllocationOptions.AllocateRuleId;
            }
            //查询货主或商品是否有绑定分配规则
            if (string.IsNullOrEmpty(allocateRuleId))
            {
                //shipping_order_detail 的sku 是组合商品的话，原物料的货主可能和出货明细中的货主不一致，所以传原物料的货主
                var beforeOwnerId = (!string.IsNullOrEmpty(Detail.SKU_OWNER_ID)) ? Detail.SKU_OWNER_ID : Detail.OWNER_ID;
                // The SKU rule is looked up under the SKU owner when the line has one, otherwise
                // under the line owner, while the owner fallback always uses OWNER_ID. When
                // neither gives a rule, allocateRuleId stays null and is passed on as null.
                var skuRule = _cacheOwnerInfo.GetSkuRule(beforeOwnerId, Detail.SKU_ID);

                if (skuRule != null && !string.IsNullOrEmpty(skuRule.ALLOCATE_RULE_ID))
                {
                    allocateRuleId = skuRule.ALLOCATE_RULE_ID;
                }
                else
                {
                    allocateRuleId = _cacheOwnerInfo.GetOwner(Detail.OWNER_ID)?.ALLOCATE_RULE_ID;
                }
            }

            // Loaded onto aiqi before PublicAllocateFunc is called for this line, together with
            // any rotation rule override from the options.
            aiqi.SetRuleData(CacheRuleInfo);
            aiqi.SetOwnerData(_cacheOwnerInfo);
            aiqi.SetRelatedData(_relatedData);
            aiqi.SetAssignRotationRule(AllocationOptions?.RotationRuleId);
            var detailAllocateFilter = aiqi.PublicAllocateFunc(allocateRuleId, stockObject, totalQty, aiqh, aiql, LoginUser.UserID);
            // Only a dictionary from rule line to SQL text is processed. Any other result leaves
            // totalQty untouched, so the line ends as a full shortfall below. Entries are used in
            // enumeration order, and an early rule line can cover the whole quantity.
            if (detailAllocateFilter is Dictionary<allocate_rule_detail, string> ruleDetailSqls)
            {

                foreach (var ruleDetailSql in ruleDetailSqls)
                {
                    // The SQL text's hash ties this log entry to the no-stock entry below when
                    // several queries run.
                    LogEx.LogInfo($"AllocateFunc.SQL查询脚本，{ruleDetailSql.Value.GetHashCode()}:{ruleDetailSql.Value}");

                    var vs = aiqm.SqlQuery<vinventory>(ruleDetailSql.Value, null);

                    if (vs == null || !vs.Any())
                    {
                        LogEx.LogInfo($"AllocateFunc.SQL，{ruleDetailSql.Value.GetHashCode()},查询无库存");
                        continue;
                    }

                    // Reserved stock is subtracted first, so later steps and the matcher only see
                    // what is still free; a row reduced to zero is dropped.
                    FilterAllocatedInvs(vs);

                    // The customization hooks receive the rows, the rule line and an options
                    // object carrying this line's order, line, control and quantity. Each hook
                    // returns the list that is used from then on.
                    vs = _outboundfunction.AllocateCustomizedProcess(vs, ruleDetailSql.Key, aiqh, Detail);
                    vs = _outboundfunction.AllocateStrategyCustomizedProcess(vs, ruleDetailSql.Key.ALLOCATE_STRATEGY_ID, aiqh, new Setting.AllocateRule.AllocateInvOptions
                    {
                        OrderId = Detail.SHIPPING_ORDER_ID,
                        RotationRuleId = allocateRuleId,
                        AllocateControl = Detail.ALLOCATE_CONTROL,
                        LineId = Detail.LINE_ID,
                        Qty = totalQty
                    });

                    if (this.InvFilter != null)
                    {
                        vs = this.InvFilter(Detail, vs);
                    }
                    // When a step returns null or an empty list, this rule line is skipped and
                    // totalQty is unchanged. Otherwise MatchInventory lowers totalQty by what it
                    // matched, so the next rule line only seeks the rest.
                    if (vs != null && vs.Any())
                    {
                        //库存一条一条去匹配
                        shippingPickDetailList.AddRange(MatchInventory(vs, ref totalQty));

                        //如果可配等于0了，直接终止分配规则匹配
                        if (totalQty == 0)
                            break;
                    }
                }
            }

            // The shortfall is recorded before the checks below, so a caller can read it through
            // GetProcessResult even when the method throws or returns early.
            BuildProcessResult(totalQty);

            // Partial allocation is refused only when options exist and AllowPartAllocation is
            // false. A shortfall then throws on the last allocation; otherwise the method returns
            // without writing any pick, so the stock matched in this run is not taken.
            if (!(this.AllocationOptions == null || this.AllocationOptions.AllowPartAllocation) && totalQty > 0)
            {
                if (IsLastAllocate)
                {
                    throw new BusinessException(C.R(string.Format(C.R("Processor_000004"), skuId)));
                }
                return;
            }

            // With partial allocation allowed, a shortfall is only logged and the matched rows are
            // still written.
            if (totalQty > 0)
            {
                LogEx.LogInfo(C.R(string.Format(C.R("Processor_000004"), skuId)));
            }

            // With IsSkipNoInventory, a line without stock still goes through ManualExceute with
            // an empty list. No picks are made, but the quantity checks, the order update and the
            // commit run, and the empty-match exception of CheckMatchInventory is avoided.
            var isNoInvToAllocate = (shippingPickDetailList == null || shippingPickDetailList.Count == 0);

            if (IsSkipNoInventory & isNoInvToAllocate)
            {
                ManualExceute(new List<ShippingPickDetailQueryDTO>());
                return;
            }
            CheckMatchInventory(shippingPickDetailList, skuId);
            ManualExceute(shippingPickDetailList);
        }

        /// <summary>
        /// Checks only rule ids supplied through the options; an empty id is skipped, and an
        /// unknown one throws before any stock is queried.
        /// </summary>
        private void CheckAssignRuleExists()
        {
            if (this.AllocationOptions == null)
                return;

            CheckAllocateRuleIdExist(this.AllocationOptions.AllocateRuleId);
            CheckRotationRuleIdExist(this.AllocationOptions.RotationRuleId);
        }

        private void CheckAllocateRuleIdExist(string allocateRuleId)
        {
            if (string.IsNullOrEmpty(allocateRuleId))
                return;

            if (this.CacheRuleInfo.GetAllocateRule(allocateRuleId) == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("ALLOCATE_RULE_ID"), allocateRuleId));
            }
        }

        private void CheckRotationRuleIdExist(string rotationRuleId)
        {
            if (string.IsNullOrEmpty(rotationRuleId))
                return;

            if (this.CacheRuleInfo.GetRatationRule(rotationRuleId) == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("ROTATION_RULE_ID"), rotationRuleId));
            }
        }

        /// <summary>
        /// Subtracts reserved quantities from freshly queried rows, working on a copy of the map,
        /// so each query starts from the full reserved amounts. Example: with 10 reserved at a key,
        /// a row there holding 6 loses all 6 and is dropped, and 4 stay reserved for another row
        /// with the same key in this list.
        /// </summary>
        private void FilterAllocatedInvs(List<vinventory> invs)
        {
            if (_allocateInvsDic != null)
            {
                var invDic = _allocateInvsDic.ToDictionary(n => n.Key,
                                                           n => n.Value);

                List<vinventory> emptyInvs = new List<vinventory>();
                foreach (var item in invs)
                {
                    var invKey = CommonMethod.GenerateUniqueKey(item.LOT, item.LOC, item.LPN_ID, item.CASE_ID);
                    if (invDic.ContainsKey(invKey))
                    {
                        var originQty = invDic[invKey];
                        // Takes no more than the row holds; a null available quantity counts as 0,
                        // so nothing is consumed from it.
                        var consumeQty = Math.Min(originQty, item.AVAILABLE_QTY.GetValueOrDefault());
                        item.AVAILABLE_QTY = item.AVAILABLE_QTY - consumeQty;

                        invDic[invKey] -= consumeQty;

                        // Used-up keys are removed so that later rows with the same key keep their
                        // full quantity.
                        if (invDic[invKey] == 0)
                        {
                            invDic.Remove(invKey);
                        }

                        if (item.AVAILABLE_QTY.GetValueOrDefault() == 0)
                        {
                            emptyInvs.Add(item);
                        }
                    }
                }

                invs.RemoveAll(emptyInvs);
            }
        }

        /// <summary>
        /// Switches on the wave task quantity term read by Exceute, DetialExceute,
        /// CheckExceedDeliver and CheckShippingOrderStatus.
        /// </summary>
        public void SetWavePickTask(bool isWavePickTask)
        {
            this.isWavePickTask = isWavePickTask;
        }

        /// <summary>
        /// For wave pick-task allocation (SetWavePickTask(true)): the order line's quantity held by
        /// wave pick task rows not picked yet - the sum of their task quantity (PICKED_QTY, as the
        /// task generator writes it) over the line's rows still in status New; otherwise 0.
        /// </summary>
        private decimal WavePickTaskUnpickedQty
        {
            get
            {
                // Also 0 before a line is registered. Each read runs the sum query again, so the
                // value reflects the task rows as stored at that moment.
                if (!isWavePickTask || _detail == null)
                {
                    return 0;
                }
                var orderId = _detail.SHIPPING_ORDER_ID;
                decimal? lineId = _detail.LINE_ID;
                decimal newStatus = OrderStatus.New;
                // A null sum is read as 0.
                return aiql.DataContext.wave_pick_task_detail
                    .Where(n => n.SHIPPING_ORDER_ID == orderId && n.ORDER_LINE_ID == lineId && n.PICK_STATUS == newStatus)
                    .Sum(n => n.PICKED_QTY) ?? 0;
            }
        }
        /// <summary>
        /// An empty match is an error only on the last allocation; earlier calls accept it and
        /// write nothing.
        /// </summary>
        private void CheckMatchInventory(List<ShippingPickDetailQueryDTO> spds, String id)
        {
            if (IsLastAllocate)
            {
                if (spds == null || spds.Count == 0)
                {
                    throw new BusinessException(C.R(string.Format(C.R("Processor_000005"), id)));
                }
            }
        }

        /// <summary>
        /// Walks the rows in the given order, taking each row whole until a row holds more than is
        /// still needed; that row is taken in part and the walk stops. Example: rows of 25 and 30
        /// against 40 give picks of 25 and 15, the second row keeps 15, and totalQty ends at 0.
        /// Rows are changed in place unless isRemainOrgInAvailableQty restores them afterwards.
        /// </summary>
        public List<ShippingPickDetailQueryDTO> MatchInventory(List<vinventory> invs, ref decimal totalQty, pack_detail packDetail = null, string wholeCaseFlag = null, bool isRemainOrgInAvailableQty = false, shipping_order order = null)
        {
            var shippingPickDetailList = new List<ShippingPickDetailQueryDTO>();
            if (isMatchSignleInv)
            {
                var qty = totalQty;
                // Copied to a local because a ref parameter cannot be captured inside a lambda.
                invs = invs.Where(n => n.AVAILABLE_QTY >= qty).ToList();
            }

            Dictionary<vinventory, decimal> orgInvs = null;
            if (isRemainOrgInAvailableQty)
            {
                // Snapshot of the quantities before matching, keyed by the row objects and used
                // for the restore after the loop; it includes only rows that passed the single-row
                // filter.
                orgInvs = invs.ToDictionary(n => n, n => n.AVAILABLE_QTY.GetValueOrDefault());
            }

            foreach (var item in invs)
            {
                decimal allocatedQty = 0;

                // A row holding more than is needed is split; otherwise the whole row is taken,
                // and a row with a null available quantity gives a pick of 0.
                if (item.AVAILABLE_QTY > totalQty)
                {
                    allocatedQty = totalQty;
                    item.AVAILABLE_QTY = item.AVAILABLE_QTY - totalQty;
                    totalQty = 0;
                }
                else
                {
                    allocatedQty = item.AVAILABLE_QTY.GetValueOrDefault();
                    totalQty -= item.AVAILABLE_QTY.GetValueOrDefault();
                    item.AVAILABLE_QTY = 0;
                }
                var q = new ShippingPickDetailQueryDTO
                {
                    ORDER_STATUS_SC = OrderStatus.New.ToString(),
                    ALLOCATED_QTY = allocatedQty,
                    LOC = item.LOC,
                    LOT = item.LOT,
                    KEY_LOT = item.KEY_LOT,
                    LPN_ID = item.LPN_ID,
                    CASE_ID = item.CASE_ID,
                    FCL_LOGO = wholeCaseFlag
                };
                // Without a registered line, the pick is filled from the order and the stock row,
                // which requires the order argument; with a line, order is never read.
                if (Detail != null)
                {
                    q.WH_ID = Detail.WH_ID;
                    q.SHIPPING_ORDER_ID = Detail.SHIPPING_ORDER_ID;
                    q.ORDER_LINE_ID = Detail.LINE_ID;
                    q.OWNER_ID = Detail.OWNER_ID;
                    if (_options != null && _options.IsSupportReplaceSku)
                    {
                        q.SKU_ID = item.SKU_ID;//指定替代物料时，取库存物料
                        q.SKU_NAME = item.SKU_NAME;
                        q.PACK_ID = item.PACK_ID;//包装规格取库存的
                    }
                    else
                    {
                        q.SKU_ID = Detail.SKU_ID;
                        q.SKU_NAME = Detail.SKU_NAME;
                        q.PACK_ID = Detail.PACK_ID;
                    }
                    q.PACK_QTY = Detail.PACK_QTY.GetValueOrDefault();
                    q.UOM_ID = Detail.UOM_ID;
                    q.EA_UOM_ID = Detail.EA_UOM_ID;
                }
                else
                {
                    //分配单明细为空，说明并非真实订单明细，可能是预分配
                    q.WH_ID = order.WH_ID;
                    q.SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID;
                    q.OWNER_ID = item.OWNER_ID;
                    q.SKU_ID = item.SKU_ID;
                    q.SKU_NAME = item.SKU_NAME;
                    // Without a given pack level, the row's own pack is used and its EA level is
                    // resolved; that EA level then stays in packDetail for the rows after this one
                    // as well.
                    if (packDetail == null)
                    {
                        q.PACK_ID = item.PACK_ID;
                        var pack = this.aiqh.Resolve<ISkuPackService>();
                        pack.Init(item.PACK_ID);
                        packDetail = pack.EAPack;
                    }

                    if (packDetail != null)
                    {
                        // At PACK_LEVEL 1 the given level already carries the EA unit; otherwise
                        // the EA unit is looked up from that level's pack.
                        if (packDetail.PACK_LEVEL == "1")
                        {
                            q.EA_UOM_ID = packDetail.UOM_ID;
                        }
                        else
                        {
                            var pack = this.aiqh.Resolve<ISkuPackService>();
                            pack.Init(packDetail.PACK_ID);
                            q.EA_UOM_ID = pack.EAPack.UOM_ID;
                        }
                    }
                }

                // Stock from a replenishment not yet confirmed is booked against that
                // replenishment and flagged IS_EXCEED_ALLOCATE Y, which makes UpdateInventory skip
                // the stock allocation for the row.
                if (item.IsUncomfirmRepInv())
                {
                    q.REPLENISHMENT_ID = item.GetUncomfirmRepId();
                    q.REPLENISHMENT_STATUS = ReplenishmentStatus.New.ToString();
                    q.IS_EXCEED_ALLOCATE = "Y";
                }

                // The allocation level's unit, quantity and level overwrite the line's values.
                // When the pick's pack differs from the level's pack, the EA unit comes from the
                // EA level of the level's pack, and packDetail becomes that EA level for later
                // rows.
                if (packDetail != null)
                {
                    q.UOM_ID = packDetail.UOM_ID;
                    q.PACK_QTY = packDetail.PACK_QTY.GetValueOrDefault();//分配层级包装规格，填上，在转Detail明细时，且包装规格ID不一致时，会用这个包装规格转换
                    q.PACK_LEVEL = packDetail.PACK_LEVEL;//包装级别
                    if (q.PACK_ID != packDetail.PACK_ID)
                    {
                        var pack = this.aiqh.Resolve<ISkuPackService>();
                        pack.Init(packDetail.PACK_ID);
                        packDetail = pack.EAPack;
                        q.EA_UOM_ID = packDetail.UOM_ID;
                    }
                }

                shippingPickDetailList.Add(q);
                // Rows after the one that finished the quantity are not turned into picks.
                if (totalQty == 0) break;
            }

            if (isRemainOrgInAvailableQty)
            {
                //还原原始库存
                foreach (var kv in orgInvs)
                {
                    kv.Key.AVAILABLE_QTY = kv.Value;
                }
            }

            return shippingPickDetailList;

        }

        /// <summary>
        /// Allocates the registered order line with the given pick rows: each row becomes a
        /// shipping_pick_detail, its inventory is allocated, and the line and the order take the
        /// allocated quantity. An empty list allocates nothing and only runs the checks.
        /// </summary>
        public void ManualExceute(List<ShippingPickDetailQueryDTO> picks)
        {
            CheckExist();
            // Replaced on each call, so UpdateOrderInfo later sums only this call's picks.
            _pickDetails = new List<shipping_pick_detail>();
            // Sequence numbers restart at 1 for each call and follow the order of the input list.
            var seqNo = 1m;
            foreach (var item in picks ?? new List<ShippingPickDetailQueryDTO>())
            {
                // The order line's SKU owner, where the matched stock did not carry one (MatchInventory sets none).
                item.SKU_OWNER_ID = string.IsNullOrEmpty(item.SKU_OWNER_ID) ? _detail.SKU_OWNER_ID : item.SKU_OWNER_ID;
                var pick = WmsAutoMapper.Mapper.Map<ShippingPickDetailQueryDTO, shipping_pick_detail>(item);
                pick.WH_ID = pick.WH_ID ?? _detail.WH_ID;
                pick.SHIPPING_ORDER_ID = _detail.SHIPPING_ORDER_ID;
                pick.ORDER_LINE_ID = _detail.LINE_ID;
                // The pick belongs to the order's wave, which the wave's picks and tasks are found by.
                pick.WAVE_ID = pick.WAVE_ID ?? Order?.WAVE_ID;
                pick.ORDER_STATUS_SC = OrderStatus.New;
                pick.PICKED_QTY = 0;
                pick.REVIEWED_QTY = 0;
                pick.SHIPPED_QTY = 0;
                pick.EDI_SYNC_FLG = "N";
                pick.SEQ_NO = seqNo++;
                // The pick's target is also the inventory update's target (UpdateInventory reads the item).
                pick.TO_LOC = item.TO_LOC = string.IsNullOrEmpty(pick.TO_LOC) ? aiqi.GetPickToLoc(pick.LOC, aiqh, false) : pick.TO_LOC;
                pick.TO_LPN_ID = item.TO_LPN_ID = pick.TO_LPN_ID ?? pick.LPN_ID;
                pick.TO_CASE_ID = item.TO_CASE_ID = pick.TO_CASE_ID ?? pick.CASE_ID;
                // An id already on the row is kept; otherwise the next SHIPPING_PICK_DETAIL number
                // is drawn.
                if (string.IsNullOrEmpty(pick.PICK_ID))
                {
                    pick.PICK_ID = _nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL");
                }
                // AutoFillModelData runs before SetDefaultValue, so an AssignCreateTime from the
                // options overrides the filled creation date.
                AutoFillModelData(pick);
                SetDefaultValue(pick);
                CommonMethod.ConvertNULL(pick, true);
                // Stock is allocated per row as it is built, before the picks are added to the
                // context, using the target fields filled above.
                UpdateInventory(aiqn, item);
                _pickDetails.Add(pick);
            }
            // The line changes only when picks exist; UpdateDetail then adds or subtracts their
            // sum according to IsForward.
            if (_pickDetails.Count > 0)
            {
                aiql.DataContext.shipping_pick_detail.AddRange(_pickDetails);
                UpdateDetail(_pickDetails);
            }
            // These checks run after the line update, so they see the new allocated quantity; a
            // breach throws before the order is updated or anything is committed.
            CheckExceedDeliver();
            CheckSkuExceed();
            // The order's lines as tracked here: the order status then takes this line's new (unsaved) allocation instead of reloading the line.
            AllDetails ??= aiqm.GetByQuery<shipping_order_detail>(d => d.SHIPPING_ORDER_ID == _detail.SHIPPING_ORDER_ID);
            if (_isUpdateOrder)
            {
                UpdateOrder(true);
            }
            // Without auto commit, the commit is left to the caller.
            if (_isAutoCommit)
            {
                aiql.Commit();
            }
        }

        /// <summary>
        /// When ManualExceute made no pick details: the given stock rows as new pick details of the
        /// order line (mapped as ManualExceute maps them, without allocating inventory or saving),
        /// for the pick processor to pick and save directly.
        /// </summary>
        public List<shipping_pick_detail> NoAllicationQTY(List<ShippingPickDetailQueryDTO> inputs, shipping_order_detail orderLine)
        {
            // Numbered from 1 on each call, regardless of any picks already on the line.
            var seqNo = 1m;
            var picks = new List<shipping_pick_detail>();
            foreach (var item in inputs ?? new List<ShippingPickDetailQueryDTO>())
            {
                var pick = WmsAutoMapper.Mapper.Map<ShippingPickDetailQueryDTO, shipping_pick_detail>(item);
                // orderLine must be non-null whenever inputs has rows, because every row reads it.
                pick.WH_ID = pick.WH_ID ?? orderLine.WH_ID;
                pick.SHIPPING_ORDER_ID = orderLine.SHIPPING_ORDER_ID;
                pick.ORDER_LINE_ID = orderLine.LINE_ID;
                pick.ORDER_STATUS_SC = OrderStatus.New;
                pick.PICKED_QTY = 0;
                pick.REVIEWED_QTY = 0;
                pick.SHIPPED_QTY = 0;
                pick.SEQ_NO = seqNo++;
                pick.TO_LPN_ID = pick.TO_LPN_ID ?? pick.LPN_ID;
                pick.TO_CASE_ID = pick.TO_CASE_ID ?? pick.CASE_ID;
                if (string.IsNullOrEmpty(pick.PICK_ID))
                {
                    pick.PICK_ID = _nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL");
                }
                AutoFillModelData(pick);
                picks.Add(pick);
            }
            return picks;
        }

        /// <summary>
        /// Allocates the registered line rule line by rule line, building picks directly from stock
        /// rows with the pack-level, whole-package and ALLOCATE_CONTROL rules. It adjusts the
        /// line's quantities and status as it goes. At the end it writes the picks, the line update
        /// and the collected stock SQL.
        /// </summary>
        public void DetialExceute()
        {
            // False marks the allocating direction for the status check and the later updates.
            this.IsForward = false;
            CheckShippingOrderStatus(IsForward);
            CheckExist();
            _pickDetails = new List<shipping_pick_detail>();
            var idSql = new StringBuilder();
            var caculateRuleFuncCondition = new Dictionary<string, List<string>>();
            // Key of the message list and the line's TRANSACTION_ID: order id and line id joined
            // by a hyphen, for example SO1-3.
            var transactionId = _detail.SHIPPING_ORDER_ID + "-" + _detail.LINE_ID;
            decimal totalAllocatedQty = 0;
            decimal exceedQty = 0;

            caculateRuleFuncCondition.Add(transactionId, new List<string>());

            caculateRuleFuncCondition[transactionId].Add(C.R("Processor_000006") + _detail.SKU_ID);

            if (_detail.WARNING_STATUS == 30)
            {
                throw new BusinessException(string.Format(C.R("Processor_000007"), _detail.LINE_ID));
            }

            //订单状态必须可以分配
            if (!_detail.ORDER_STATUS_SC.Equals(OrderStatus.New) && !_detail.ORDER_STATUS_SC.Equals(OrderStatus.PartAllocated)
                && (_detail.ORDER_QTY <= CommonMethod.GetDecPlus(_detail.ALLOCATED_QTY, _detail.PICKED_QTY, _detail.SHIPPED_QTY)))
            {
                string str = C.R("Processor_000008");
                caculateRuleFuncCondition[transactionId].Add(str);
                throw new BusinessException(str);
            }

            caculateRuleFuncCondition[transactionId].Add(C.R("Processor_000009"));
            //计算可配
            //首先检查订单是否已经分配了，避免重复分配
            var avaiable_qty = _detail.ORDER_QTY - _detail.ALLOCATED_QTY - _detail.PICKED_QTY - _detail.SHIPPED_QTY;

            if (avaiable_qty <= 0)
            {
                var msg = C.R("Processor_000010");
                caculateRuleFuncCondition[transactionId].Add(msg);
                throw new BusinessException(msg);
            }

            //检查分配规则
            if (string.IsNullOrEmpty(_detail.ALLOCATE_RULE_ID))
            {
                //shipping_order_detail 的sku id 是物料的话，原物料的物料规则可能和出货明细中的物料不一致，所以传原物料的物料
                var beforeOwnerId = (!string.IsNullOrEmpty(_detail.SKU_OWNER_ID)) ? _detail.SKU_OWNER_ID : _detail.OWNER_ID;
                var skuRule = _cacheOwnerInfo.GetSkuRule(beforeOwnerId, _detail.SKU_ID);

                if (skuRule != null && !string.IsNullOrEmpty(skuRule.ALLOCATE_RULE_ID))
                {
                    _detail.ALLOCATE_RULE_ID = skuRule.ALLOCATE_RULE_ID;
                    caculateRuleFuncCondition[transactionId].Add(C.R("Processor_000011") + _detail.ALLOCATE_RULE_ID);
                }
                else
                {
                    var owner = _cacheOwnerInfo.GetOwner(_detail.OWNER_ID);

                    if (owner != null && !string.IsNullOrEmpty(owner.ALLOCATE_RULE_ID))
                    {

                        _detail.ALLOCATE_RULE_ID = owner.ALLOCATE_RULE_ID;
                        caculateRuleFuncCondition[transactionId].Add(C.R("Processor_000012") + owner.ALLOCATE_RULE_ID);
                    }
                    else
                    {
                        string allocateRuleIdEmpty = C.R("Processor_000013");
                        caculateRuleFuncCondition[transactionId].Add(allocateRuleIdEmpty);
                        throw new BusinessException(allocateRuleIdEmpty);
                    }
                }
            }
            else
            {
                caculateRuleFuncCondition[transactionId].Add(C.R("Processor_000014") + _detail.ALLOCATE_RULE_ID);
            }

            var flg = true;

            // The owner setting SYS-10054 set to N turns flg off, and a missing setting leaves it
            // on. flg gates the diff-quantity checks below, and when it is off the control-10
            // branch is used instead.
            var sysData = _sysSetting.GetSetting(_detail.OWNER_ID, "SYS-10054");

            if (sysData != null && sysData.VALUE == "N")
                flg = false;

            List<shipping_pick_detail> spickdetaillist = new List<shipping_pick_detail>();

            // Quantity still sought, lowered as picks are made; for example 100 ordered, 30
            // allocated, 20 picked, 0 shipped and 10 on unpicked wave tasks leave 40.
            decimal avaiable_qty_ = CommonMethod.GetDecReduce(_detail.ORDER_QTY, _detail.ALLOCATED_QTY, _detail.PICKED_QTY, _detail.SHIPPED_QTY, WavePickTaskUnpickedQty);

            // Unlike in Exceute, the message list and transaction id are passed, so the rule
            // evaluation adds its own messages.
            var detailAllocateFilter = aiqi.PublicAllocateFunc(_detail.ALLOCATE_RULE_ID, _detail, avaiable_qty_, aiqh, aiql, LoginUser.UserID, caculateRuleFuncCondition, transactionId);

            if (detailAllocateFilter is Dictionary<allocate_rule_detail, string> ruleDetailSqls)
            {

                // Set when the quantity is covered inside a rule line, so the outer loop ends as
                // well.
                var isBreak = false;
                foreach (var ruleDetailSql in ruleDetailSqls)
                {
                    // Pack level for this rule line's PACKAGE_LEVEL_SC, used for rounding to whole
                    // packs and as a fallback for the pick's pack fields.
                    var pack_deatil = CacheMethod.GetPackDetail(_detail.PACK_ID, ruleDetailSql.Key.PACKAGE_LEVEL_SC, aiqh);
                    // Sequence numbers restart at 1 for each rule line and advance only for kept
                    // picks.
                    var seq_no = 1m;

                    // Rows are narrowed by StockVinventory and their quantities adjusted by
                    // UpdateInvQty before matching; both add their own messages.
                    var invs = CommonMethod.GetDataObjectList<vinventory>(aiql.DataContext, ruleDetailSql.Value);
                    // 过滤货主未确认库存
                    invs = _outboundfunction.StockVinventory(_detail, invs, aiqi, aiqh, aiql, caculateRuleFuncCondition[transactionId], OrderOperationType.Allocate);

                    caculateRuleFuncCondition[transactionId].Add(C.R("Processor_000017") + avaiable_qty_.ToString());
                    caculateRuleFuncCondition[transactionId].Add(C.R("Processor_000018") + invs.Count + C.R("Processor_000019"));

                    _outboundfunction.UpdateInvQty(_detail, invs, caculateRuleFuncCondition, transactionId, aiqh);
                    // 拆零整件分配
                    caculateRuleFuncCondition[transactionId].Add(C.R("Processor_000020") + _detail.ALLOCATE_CONTROL);

                    // For control 30, whole-package rule lines keep only rows on an LPN or a case.
                    // The rows are then reordered by CommonMethod.MatchingSort against the
                    // quantity sought and the rule line's diff quantity.
                    if (_detail.ALLOCATE_CONTROL == "30")
                    {
                        if (ruleDetailSql.Key.IS_WHOLE_PACKAGE == "Y")
                        {
                            //整托/整包
                            invs = invs.Where(w => !CommonMethod.CheckIsNull(w.LPN_ID) || !CommonMethod.CheckIsNull(w.CASE_ID)).ToList();
                        }

                        //默认排序
                        invs = CommonMethod.MatchingSort<vinventory>(invs.Select(s => new MatchingEntity<vinventory>(s, s.AVAILABLE_QTY.Value)).ToList(), avaiable_qty_, CommonMethod.GetDecValue(ruleDetailSql.Key.ALLOCATE_DIFF_QTY));
                    }

                    // Total still unconsumed in this rule line's rows. For controls 30 and 40 each
                    // taken row is subtracted, and reaching 0 triggers the allocate-control check
                    // below.
                    var sumInvAvaiableQty = invs.Sum(s => s.AVAILABLE_QTY);
                    //库存一条一条去匹配
                    foreach (var inv in invs)
                    {
                        var availableQty = inv.AVAILABLE_QTY.GetValueOrDefault();
                        shipping_pick_detail shippingPickDetail = new shipping_pick_detail
                        {
                            OWNER_ID = inv.OWNER_ID,
                            SKU_OWNER_ID = inv.SKU_OWNER_ID,
                            SKU_ID = inv.SKU_ID,
                            LOT = inv.LOT,
                            LOC = inv.LOC,
                            KEY_LOT = inv.KEY_LOT,
                            LPN_ID = inv.LPN_ID,
                            CASE_ID = inv.CASE_ID,
                            ORDER_STATUS_SC = OrderStatus.New,
                            WH_ID = aiqj.WH_ID,
                            SHIPPING_ORDER_ID = _detail.SHIPPING_ORDER_ID,
                            ORDER_LINE_ID = _detail.LINE_ID,
                            SKU_NAME = _detail.SKU_NAME,
                            PACK_ID = _detail != null && !string.IsNullOrEmpty(_detail.PACK_ID) ? _detail.PACK_ID : pack_deatil.PACK_ID,
                            PACK_QTY = _detail != null && CommonMethod.GetDecValue(_detail.PACK_QTY) > 0 ? _detail.PACK_QTY.Value : pack_deatil.PACK_QTY.Value,
                            UOM_ID = _detail != null && !string.IsNullOrEmpty(_detail.UOM_ID) ? _detail.UOM_ID : pack_deatil.UOM_ID,
                            EA_UOM_ID = _detail != null && !string.IsNullOrEmpty(_detail.EA_UOM_ID) ? _detail.EA_UOM_ID : pack_deatil.UOM_ID,
                            PICKED_QTY = 0,
                            REVIEWED_QTY = 0,
                            SHIPPED_QTY = 0
                        };

                        decimal finnalQty = 0;
                        // Controls 30 and 40 take each row whole; the other controls size the pick
                        // by the pack level or by the remaining need.
                        if (_detail.ALLOCATE_CONTROL != "40" && _detail.ALLOCATE_CONTROL != "30")
                        {
                            //1. 按层级分配
                            if (ruleDetailSql.Key.PACKAGE_LEVEL_SC != "1")
                            {
                                var pk = pack_deatil != null ? CommonMethod.GetDecValue(pack_deatil.PACK_QTY) : 0m;
                                if ((pack_deatil != null) && pk > 0)
                                {
                                    // Rounds both the row and the need down to whole packs.
                                    // Example: pack 12, row 50 and need 37 give 4 and 3 packs, so
                                    // 36 is taken. If either has less than one pack, nothing is
                                    // taken and the row is skipped.
                                    var a = Math.Floor(availableQty / pk);
                                    var b = Math.Floor(avaiable_qty_ / pk);
                                    if (a >= 1 && b >= 1)
                                    {
                                        if (a > b)
                                        {
                                            finnalQty = b * pk;
                                        }
                                        else
                                        {
                                            finnalQty = a * pk;
                                        }
                                    }

                                    shippingPickDetail.PACK_QTY = pk;
                                    shippingPickDetail.UOM_ID = pack_deatil.UOM_ID;
                                }
                            }
                            else
                            {
                                //2 按EA计算
                                if (ruleDetailSql.Key.IS_WHOLE_PACKAGE == "Y")
                                {
                                    caculateRuleFuncCondition[transactionId].Add(C.R("Processor_000021"));
                                    // Only rows on an LPN or a case are taken, and then whole;
                                    // loose rows are skipped.
                                    if (!CommonMethod.CheckIsNull(shippingPickDetail.LPN_ID) || !CommonMethod.CheckIsNull(shippingPickDetail.CASE_ID))
                                    {
                                        finnalQty = CommonMethod.GetDecValue(availableQty);
                                    }
                                    else
                                    {
                                        caculateRuleFuncCondition[transactionId].Add(C.R("Processor_000022"));
                                        continue;
                                    }

                                    // With flg on, a whole unit larger than ORDER_QTY less
                                    // ALLOCATED_QTY plus the diff quantity is skipped; for example
                                    // 100 ordered, 60 allocated and diff 5 allow units up to 45.
                                    if (flg)
                                    {
                                        if (finnalQty > CommonMethod.GetDecPlus(CommonMethod.GetDecReduce(_detail.ORDER_QTY, _detail.ALLOCATED_QTY), ruleDetailSql.Key.ALLOCATE_DIFF_QTY))
                                            continue;
                                    }
                                }
                                else
                                {
                                    //分配量计算
                                    if (availableQty < avaiable_qty_)
                                    {
                                        // Otherwise the smaller of the row and the remaining need
                                        // is taken.
                                        finnalQty = availableQty;
                                    }
                                    else
                                    {
                                        finnalQty = avaiable_qty_;
                                    }
                                }
                            }

                            // These controls never make a pick of 0.
                            if (finnalQty == 0)
                                continue;
                        }
                        else
                        {
                            // Controls 30 and 40 take the whole row and count it off the row
                            // total.
                            finnalQty = availableQty;
                            sumInvAvaiableQty = sumInvAvaiableQty - availableQty;
                        }

                        shippingPickDetail.ALLOCATED_QTY = finnalQty;
                        // Caps the pick at the row's stock when that stock is positive.
                        if (shippingPickDetail.ALLOCATED_QTY > Convert.ToDecimal(availableQty) && Convert.ToDecimal(availableQty) > 0)
                        {
                            shippingPickDetail.ALLOCATED_QTY = Convert.ToDecimal(availableQty);
                            caculateRuleFuncCondition[transactionId].Add(C.R("Processor_000023"));
                        }

                        // The need is lowered now, and every undo path below adds the quantity
                        // back along with totalAllocatedQty.
                        avaiable_qty_ = CommonMethod.GetDecReduce(avaiable_qty_, shippingPickDetail.ALLOCATED_QTY);
                        shippingPickDetail.EDI_SYNC_FLG = "N";
                        shippingPickDetail.SEQ_NO = seq_no;
                        shippingPickDetail.TO_LOC = aiqi.GetPickToLoc(shippingPickDetail.LOC, aiqh, false);
                        // 拣货时分配是整箱箱号、托盘号无意义
                        shippingPickDetail.TO_CASE_ID = shippingPickDetail.CASE_ID;
                        shippingPickDetail.TO_LPN_ID = shippingPickDetail.LPN_ID;

                        shippingPickDetail.ALLOCATE_RULE_ID = _detail.ALLOCATE_RULE_ID;
                        shippingPickDetail.ALLOCATE_RULE_LINE_ID = ruleDetailSql.Key.LINE_ID;
                        // Each candidate draws a new number, even if the candidate is undone
                        // later.
                        shippingPickDetail.PICK_ID = _nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL");
                        AutoFillModelData(shippingPickDetail);
                        // Running total saved to the line at the end; the undo paths take the pick
                        // back out of it.
                        totalAllocatedQty += shippingPickDetail.ALLOCATED_QTY.Value;
                        CommonMethod.ConvertNULL(shippingPickDetail, true);

                        #region  更新_detail信息 与 avaiable_qty判断

                        var isAllocateFinished = false;
                        // Only controls other than 30 and 40 get the over-allocation handling
                        // below.
                        if (_detail.ALLOCATE_CONTROL != "40" && _detail.ALLOCATE_CONTROL != "30")
                        {
                            //这里判断当前订单行数据是否发生了超发，如果超发，走后补分配和超发判断逻辑
                            if (flg)
                            {
                                // Applies when the rule line's diff quantity is above 0 and below
                                // ORDER_QTY.
                                if (CommonMethod.GetDecValue(ruleDetailSql.Key.ALLOCATE_DIFF_QTY) > 0 &&
                                     CommonMethod.GetDecValue(ruleDetailSql.Key.ALLOCATE_DIFF_QTY) < _detail.ORDER_QTY)
                                {
                                    // For control 10, a CheckAllocateControl failure on the line's
                                    // current quantities undoes this pick and moves on to the next
                                    // row.
                                    try
                                    {
                                        if (_detail.ALLOCATE_CONTROL == "10")
                                            CommonMethod.CheckAllocateControl(_detail.ALLOCATE_CONTROL, _detail.ALLOCATED_QTY.GetValueOrDefault(), _detail.ORDER_QTY.GetValueOrDefault());
                                    }
                                    catch
                                    {
                                        avaiable_qty_ = CommonMethod.GetDecPlus(avaiable_qty_, shippingPickDetail.ALLOCATED_QTY);
                                        totalAllocatedQty = CommonMethod.GetDecReduce(totalAllocatedQty, shippingPickDetail.ALLOCATED_QTY);
                                        continue;
                                    }

                                    //计算超发量
                                    var diff_ = Math.Abs(CommonMethod.GetDecReduce(_detail.ALLOCATED_QTY, _detail.ORDER_QTY));
                                    if (diff_ <= ruleDetailSql.Key.ALLOCATE_DIFF_QTY)
                                    {
                                        caculateRuleFuncCondition[transactionId].Add(string.Format(C.R("Processor_000024"), diff_, ruleDetailSql.Key.ALLOCATE_DIFF_QTY));
                                        _detail.ORDER_QTY = _detail.ALLOCATED_QTY + _detail.PICKED_QTY + _detail.SHIPPED_QTY;
                                        _detail.ORDER_STATUS_SC = OrderStatus.Allocated;

                                        avaiable_qty_ = 0;
                                        isAllocateFinished = true;
                                    }
                                }
                            }
                            else if (_detail.ALLOCATE_CONTROL == "10" && CommonMethod.GetDecReduce(CommonMethod.GetDecPlus(_detail.ALLOCATED_QTY, shippingPickDetail.ALLOCATED_QTY), _detail.ORDER_QTY) >= 0)
                            {
                                // With flg off and control 10, once this pick would bring the
                                // allocation to ORDER_QTY or above, the line is closed at its
                                // current totals instead; this pick leaves the total and the
                                // search ends.
                                caculateRuleFuncCondition[transactionId].Add(C.R("Processor_000025"));
                                _detail.ORDER_QTY = CommonMethod.GetDecPlus(_detail.ALLOCATED_QTY, _detail.PICKED_QTY, _detail.SHIPPED_QTY);
                                totalAllocatedQty = CommonMethod.GetDecReduce(totalAllocatedQty, shippingPickDetail.ALLOCATED_QTY);
                                avaiable_qty_ = 0;
                                isAllocateFinished = true;
                            }
                        }

                        // Otherwise the pick is added to the line in memory and checked with
                        // aiqi.CheckOrderExceedDeliver against ORDER_QTY, counting unpicked wave
                        // task quantity; that call also sets exceedQty.
                        if (!isAllocateFinished)
                        {
                            _detail.ALLOCATED_QTY = CommonMethod.GetDecPlus(_detail.ALLOCATED_QTY, shippingPickDetail.ALLOCATED_QTY);
                            caculateRuleFuncCondition[transactionId].Add(string.Format(C.R("Processor_000026"), shippingPickDetail.LOT, shippingPickDetail.LOC, shippingPickDetail.LPN_ID, shippingPickDetail.CASE_ID, availableQty, shippingPickDetail.ALLOCATED_QTY));

                            var exceedValue = aiqi.CheckOrderExceedDeliver(aiqh, _detail.OWNER_ID, CommonMethod.GetDecValue(_detail.ORDER_QTY), CommonMethod.GetDecPlus(_detail.ALLOCATED_QTY, _detail.PICKED_QTY, _detail.SHIPPED_QTY, WavePickTaskUnpickedQty), out exceedQty, null, _detail);

                            if (_detail.ALLOCATE_CONTROL != "40")
                            {
                                // A negative result undoes the pick on the line, the need and the
                                // total, and the next row is tried. Control 40 skips this and
                                // instead sets exceedQty to the part of the pick above ORDER_QTY.
                                if (exceedValue < 0)
                                {
                                    _detail.ALLOCATED_QTY = CommonMethod.GetDecReduce(_detail.ALLOCATED_QTY, shippingPickDetail.ALLOCATED_QTY);
                                    avaiable_qty_ = CommonMethod.GetDecPlus(avaiable_qty_, shippingPickDetail.ALLOCATED_QTY);
                                    totalAllocatedQty = CommonMethod.GetDecReduce(totalAllocatedQty, shippingPickDetail.ALLOCATED_QTY);

                                    caculateRuleFuncCondition[transactionId].Add(C.R("Processor_000027"));
                                    continue;
                                }
                            }
                            else
                            {
                                // Example for control 40: ORDER_QTY 10 and a pick of 12 give
                                // exceedQty 2, while a pick of 8 gives 0.
                                var maxQty = _detail.ORDER_QTY > shippingPickDetail.ALLOCATED_QTY ? _detail.ORDER_QTY : shippingPickDetail.ALLOCATED_QTY;
                                exceedQty = (maxQty - _detail.ORDER_QTY).GetValueOrDefault();
                            }

                            _outboundfunction.UpdatePreAllocateStatus(_detail, aiqh);

                            // The control check runs for controls other than 30 and 40 when flg is
                            // on, for 40 once the rule line's rows are used up, and for 30 once
                            // they are used up or the need is covered.
                            var isCheckAllocateControl = (_detail.ALLOCATE_CONTROL != "40" && _detail.ALLOCATE_CONTROL != "30" && flg)
                                || (_detail.ALLOCATE_CONTROL == "40" && sumInvAvaiableQty == 0)
                                || (_detail.ALLOCATE_CONTROL == "30" && (sumInvAvaiableQty == 0 || avaiable_qty_ <= 0));

                            if (isCheckAllocateControl)
                            {
                                // A CheckAllocateControl failure undoes the pick only for control
                                // 10; for other controls the exception is ignored and the pick
                                // stands.
                                try
                                {
                                    CommonMethod.CheckAllocateControl(_detail.ALLOCATE_CONTROL, _detail.ALLOCATED_QTY.GetValueOrDefault(), _detail.ORDER_QTY.GetValueOrDefault());
                                }
                                catch
                                {
                                    if (_detail.ALLOCATE_CONTROL == "10")
                                    {
                                        _detail.ALLOCATED_QTY = CommonMethod.GetDecReduce(_detail.ALLOCATED_QTY, shippingPickDetail.ALLOCATED_QTY);
                                        avaiable_qty_ = CommonMethod.GetDecPlus(avaiable_qty_, shippingPickDetail.ALLOCATED_QTY);
                                        totalAllocatedQty = CommonMethod.GetDecReduce(totalAllocatedQty, shippingPickDetail.ALLOCATED_QTY);
                                        continue;
                                    }
                                }

                                // When the diff quantity covers the gap between ORIGINAL_QTY and
                                // the line's totals, the line is closed: ORDER_QTY is set to its
                                // totals, the status becomes Allocated and the search ends.
                                // Example: original 100, allocated 98 and diff 3 close the line at
                                // 98.
                                var diff = CommonMethod.GetDecValue(ruleDetailSql.Key.ALLOCATE_DIFF_QTY);
                                if (diff > 0 && diff >= Math.Abs(CommonMethod.GetDecReduce(_detail.ORIGINAL_QTY - _detail.ALLOCATED_QTY - _detail.PICKED_QTY - _detail.SHIPPED_QTY)))
                                {
                                    _detail.ORDER_QTY = _detail.ALLOCATED_QTY + _detail.PICKED_QTY + _detail.SHIPPED_QTY;
                                    _detail.ORDER_STATUS_SC = OrderStatus.Allocated;
                                    caculateRuleFuncCondition[transactionId].Add(string.Format(C.R("Processor_000028"), diff, _detail.ORIGINAL_QTY, _detail.ALLOCATED_QTY));
                                    avaiable_qty_ = 0;
                                }
                            }
                            else
                            {
                                // When the check does not run, control 20 stops the search once
                                // the allocation reaches ORDER_QTY.
                                if (_detail.ALLOCATE_CONTROL == "20")
                                {
                                    if (CommonMethod.GetDecReduce(_detail.ALLOCATED_QTY, _detail.ORDER_QTY) >= 0)
                                    {
                                        caculateRuleFuncCondition[transactionId].Add(C.R("Processor_000029"));
                                        avaiable_qty_ = 0;
                                    }
                                }
                            }

                            // Kept picks are numbered and listed, and their stock allocation SQL
                            // is appended to idSql, which runs only after the line update
                            // succeeds.
                            seq_no++;
                            spickdetaillist.Add(shippingPickDetail);
                            aiqn.ExecuteSpInventory(aiql, shippingPickDetail, "shipping_pick_detail", "N", InvOperationType.Allocate, Convert.ToDecimal(shippingPickDetail.ALLOCATED_QTY), null, updateSql: idSql);
                        }
                        #endregion

                        // When the need is covered, both loops end; this never happens for control
                        // 40. If no pick was kept, a placeholder without PICK_ID is added; it
                        // passes the empty check below but is never saved.
                        if (_detail.ALLOCATE_CONTROL != "40" && avaiable_qty_ <= 0)
                        {
                            caculateRuleFuncCondition[transactionId].Add(C.R("Processor_000030"));
                            isBreak = true;
                            if (spickdetaillist.Count == 0)
                            {
                                spickdetaillist.Add(new shipping_pick_detail());
                            }
                            break;
                        }
                    }

                    if (isBreak)
                        break;
                }

                // No pick at all, or a line whose ORDER_QTY was reset to 0, is an error.
                if (spickdetaillist.Count == 0 || _detail.ORDER_QTY == 0)
                {
                    throw new BusinessException(C.R("Processor_000031"));
                }
            }

            // Even for the placeholder, the line status is recalculated by
            // aiqi.GetShippingOrderDetailStatus from the in-memory line.
            if (spickdetaillist.Count > 0)
            {
                //完成分配后判断订单明细状态
                _detail.ORDER_STATUS_SC = aiqi.GetShippingOrderDetailStatus(_detail.SHIPPING_ORDER_ID, _detail.LINE_ID, aiqh, this._detail);
                //如果是整件分配那要计算下超发量
                if (_detail.ALLOCATE_CONTROL == "40" || _detail.ALLOCATE_CONTROL == "20")
                {
                    exceedQty = CommonMethod.GetDecReduce(_detail.ALLOCATED_QTY, _detail.ORIGINAL_QTY);
                    if (exceedQty < 0)
                        exceedQty = 0;
                }

                //整件分配完成后还要将订单明细的订单量设置为分配量
                if (_detail.ALLOCATE_CONTROL == "10" || _detail.ALLOCATE_CONTROL == "40")
                {
                    _detail.ORDER_QTY = CommonMethod.GetDecPlus(_detail.ALLOCATED_QTY, _detail.PICKED_QTY, _detail.SHIPPED_QTY);
                    _detail.ORDER_STATUS_SC = OrderStatus.Allocated;
                }

                // An Allocated line must pass CheckAllocateControl, whose exception is not caught
                // here; ORDER_QTY is then aligned to the line's totals.
                if (_detail.ORDER_STATUS_SC == OrderStatus.Allocated)
                {
                    CommonMethod.CheckAllocateControl(_detail.ALLOCATE_CONTROL, _detail.ALLOCATED_QTY.GetValueOrDefault(), _detail.ORDER_QTY.GetValueOrDefault());
                    _detail.ORDER_QTY = CommonMethod.GetDecPlus(_detail.ALLOCATED_QTY, _detail.PICKED_QTY, _detail.SHIPPED_QTY);
                }

                CommonMethod.ConvertNULL(_detail, true);
                _detail.TRANSACTION_ID = transactionId;

                // Saving needs a real first pick, not the placeholder, and a positive total;
                // otherwise nothing is written and the collected stock SQL is not run.
                if (!string.IsNullOrEmpty(spickdetaillist.First().PICK_ID) && totalAllocatedQty > decimal.Zero)
                {
                    aiql.DataContext.shipping_pick_detail.AddRange(spickdetaillist);
                    _pickDetails = spickdetaillist;

                    // AllocateUpdateShippingDetail receives the run's total and the excess and
                    // must report exactly one row; the stock SQL runs only after that.
                    if (_executeSql.AllocateUpdateShippingDetail(_detail, totalAllocatedQty, exceedQty, true) != 1)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Processor_000032"));
                    }
                    if (idSql.Length > 0)
                        aiql.DataContext.Database.ExecuteSqlRaw(idSql.ToString());
                }
            }

            // These checks run whether or not anything was saved.
            CheckExceedDeliver();
            CheckSkuExceed();
            if (_isUpdateOrder)
            {
                UpdateOrder(true);
            }

            if (_isAutoCommit)
            {
                aiql.Commit();
            }

        }

        /// <summary>
        /// Cancels every pick of the line that is still in status New, through Cancel.
        /// </summary>
        public override void CancelAll()
        {
            Cancel(GetPicks(Detail.SHIPPING_ORDER_ID, Detail.LINE_ID));
        }

        /// <summary>The line's picks that are still only allocated (status New).</summary>
        private List<shipping_pick_detail> GetPicks(string shippingOrderId, decimal lineId)
        {
            return aiqm.GetByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == shippingOrderId && q.ORDER_LINE_ID == lineId && q.ORDER_STATUS_SC == OrderStatus.New);
        }

        /// <summary>
        /// Cancels the allocation of the picks of the line set by SetProcessData (of each, the quantity
        /// SetPickDetailDic hands on, else all it holds): that stock is released, each pick is removed
        /// (or keeps the rest when it holds picked, shipped or allocated quantity), and the allocated
        /// quantities of the line and, with isUpdateOrder, of the order are reduced.
        /// </summary>
        public void Cancel(List<shipping_pick_detail> picks)
        {
            CancelAllocate(picks, true, _isUpdateOrder);
        }

        /// <summary>
        /// Cancels the allocation of the picks in the review flow (after the picking processor's
        /// ReviewCancelPick): as Cancel, without the New-status check, and the order is updated
        /// only at the end of the process (IsEndProcess), as ReviewCancelPick does.
        /// </summary>
        public void ReviewCancelAllocate(List<shipping_pick_detail> picks)
        {
            CancelAllocate(picks, false, IsEndProcess);
        }

        /// <summary>
        /// A null or empty list returns before any check or update. IsForward true marks the
        /// releasing direction, so UpdateDetail subtracts.
        /// </summary>
        private void CancelAllocate(List<shipping_pick_detail> picks, bool checkStatus, bool updateOrder)
        {
            if (picks == null || picks.Count == 0)
            {
                return;
            }
            IsForward = true;
            CheckExist();
            CheckShippingOrderStatus(IsForward);
            if (checkStatus)
            {
                // A pick handed on with a quantity (SetPickDetailDic: the part a pick cancel has just given back, which
                // leaves the rest of the pick picked) has only that part cancelled, within its allocation; the others
                // must be only allocated.
                picks.ForEach(p => { if (_pickDetailsDic == null) CheckPickStatus(p); else CheckAllocatedCancelQty(p, _pickDetailsDic[p]); });
            }
            _pickDetails = picks;
            // The quantities are kept before the picks are reset, for the line and order updates.
            _pickDetailsDic ??= picks.ToDictionary(n => n, n => n.ALLOCATED_QTY ?? 0);
            // The line is reduced once for all picks before the loop; each pick then releases its
            // stock and is cut back by its own amount.
            UpdateDetail(picks);
            foreach (var pick in picks)
            {
                CancelInventory(aiqn, pick, _pickDetailsDic[pick]);
                RemoveOrResetPick(pick, _pickDetailsDic[pick]);
            }
            if (updateOrder)
            {
                UpdateOrder(true);
            }
            if (_isAutoCommit)
            {
                aiql.Commit();
            }
        }

        /// <summary>Releases the stock allocated to the pick (its ALLOCATED_QTY) only; the pick, the line and the order are left to the caller.</summary>
        public void CancelPickInfoOnly(shipping_pick_detail pick)
        {
            CancelInventory(aiqn, pick);
        }

        /// <summary>Allocates qty of stock at the pick's lot/location/LPN/case only; the pick, the line and the order are left to the caller.</summary>
        public void ManualExceutePickInfoOnly(shipping_pick_detail pick, decimal qty)
        {
            aiqn.ExecuteSpInventory(aiql, pick, "shipping_pick_detail", "N", InvOperationType.Allocate, qty);
        }

        public void SetPickDetailDic(Dictionary<shipping_pick_detail, decimal> picks)
        {
            _pickDetailsDic = picks;
        }

        /// <summary>
        /// Sums the quantity per pick through ShippingPickDetailExtensions.GetDetailAllocateQty,
        /// taking the cancel amounts when they were handed on. Unless both multi-exec switches are
        /// on, the line is changed in memory and its status recalculated. With both on, one SQL
        /// update applies the delta and sets the status in the database.
        /// </summary>
        private void UpdateDetail(List<shipping_pick_detail> pickDetails)
        {
            var qty = pickDetails.Sum(n => ShippingPickDetailExtensions.GetDetailAllocateQty(n, n.ALLOCATED_QTY));

            if (_pickDetailsDic != null)
            {
                qty = pickDetails.Sum(s => ShippingPickDetailExtensions.GetDetailAllocateQty(s, _pickDetailsDic[s]));
            }
            if (!this._ismulexecSql || !this._ismulexecDetailSql)
            {

                // Reloaded first unless IsNotReloadDetail is set, so the delta is applied to the
                // stored quantity; with that option the tracked value is used as it stands.
                if (_options == null || !_options.IsNotReloadDetail)
                {
                    aiqm.Reload(_detail);
                }

                if (!IsForward)
                {
                    _detail.ALLOCATED_QTY = _detail.ALLOCATED_QTY + qty;
                }
                else
                {
                    _detail.ALLOCATED_QTY = _detail.ALLOCATED_QTY - qty;
                }
                // Hook may adjust the line before UpdateDetailStatus derives its status.
                Hook?.DoBeforeUpdateStatus(_detail);
                UpdateDetailStatus();
            }
            else
            {
                Dictionary<string, decimal> updateItems = new Dictionary<string, decimal>
                {
                    { "ALLOCATED_QTY", qty }
                };
                List<string> items;
                decimal exceedQty;
                List<string> conditions;
                if (this.IsForward)
                {
                    var key = "ALLOCATED_QTY";
                    // Releasing sends a negative delta.
                    updateItems[key] = -1 * updateItems[key];
                }

                // The status code is the first that applies, tested in order: shipped, reviewed or
                // picked quantity, then full allocation; otherwise the last code is used.
                items = new List<string>
                 {
                    "ORDER_STATUS_SC = CASE WHEN SHIPPED_QTY > 0 THEN 55 WHEN REVIEWED_QTY > 0 THEN 35 WHEN PICKED_QTY > 0 THEN 25 WHEN ORDER_QTY <= ALLOCATED_QTY THEN 20 ELSE 15 END"
                 };

                // The audit columns use the database's own clock function, and the user id has its
                // single quotes doubled for the SQL literal. Other database types get no audit
                // update.
                if (whModel.WH_DATABASE_TYPE.ToUpper() == "MYSQL")
                {
                    items.Add(string.Format("UPDATED_BY='{0}',UPDATED_DATE=NOW()", LoginUser.UserID?.Replace("'", "''")));
                }
                else if (whModel.WH_DATABASE_TYPE.ToUpper() == "ORACLE")
                {
                    items.Add(string.Format("UPDATED_BY='{0}',UPDATED_DATE=SYSDATE", LoginUser.UserID?.Replace("'", "''")));
                }

                // The update applies only while ORDER_QTY covers ALLOCATED_QTY plus qty less the
                // allowed excess. Example: ExceedQty 105 on an ORDER_QTY of 100 allows 5, so qty
                // 30 needs ORDER_QTY >= ALLOCATED_QTY + 30 - 5.
                exceedQty = CommonMethod.GetDecReduce(ExceedQty, _detail.ORDER_QTY);
                conditions = new List<string>()
                {
                    string.Format(" ORDER_QTY >= ALLOCATED_QTY + {1} - {0}", exceedQty > 0 ? exceedQty : 0, qty)
                };

                // Any row count other than one, including a failed guard, throws.
                if (CommonMethod.ExecuteUpdateQtySqlCommand(aiql, "shipping_order_detail", updateItems, new Dictionary<string, string>() { { "SHIPPING_ORDER_ID", _detail.SHIPPING_ORDER_ID }, { "LINE_ID", _detail.LINE_ID.ToString() } }, "+", null, items, conditions) != 1)
                {
                    throw new BusinessException(C.R("Processor_000035"));
                }

                //_execDetails用于后面的更新订单操作
                if (_execDetails.FirstOrDefault(f => f.SHIPPING_ORDER_ID == _detail.SHIPPING_ORDER_ID && f.LINE_ID == _detail.LINE_ID) == null)
                {
                    _execDetails.Add(_detail);
                }
            }

        }

        /// <summary>
        /// Applies allocateQty to the order's TOTAL_ALLOCATED_QTY; with ResetTotalOrderQty it then
        /// realigns TOTAL_ORDER_QTY to the sum of the lines' ORDER_QTY.
        /// </summary>
        public void UpdateOrderInfo(decimal allocateQty, decimal orderQty = 0)
        {
            var shippingorderid = aiqj.SHIPPING_ORDER_ID;

            // The total changes only when no step is skipped or the skipped step is this one.
            if (SkipStep == null || SkipStep == Step)
            {
                var isCancel = false;

                // isCancel is true in the allocating direction; in memory that adds the delta, and
                // releasing subtracts it.
                if (!IsForward)
                {
                    isCancel = true;
                }

                var deltaValue = allocateQty;

                // With IsDealWhloleDetail, the loaded order is changed in memory. Otherwise a SQL
                // update must touch exactly one order row, and it goes through the unit of work
                // wrap when that is on.
                if (this._options != null && _options.IsDealWhloleDetail)
                {
                    if (isCancel)
                    {
                        Order.TOTAL_ALLOCATED_QTY += deltaValue;
                    }
                    else
                    {
                        Order.TOTAL_ALLOCATED_QTY -= deltaValue;
                    }
                }
                else
                {
                    if (CommonMethod.ExecuteUpdateQtySqlCommand(
                        aiql, "shipping_order",
                        new Dictionary<string, decimal>() { { "TOTAL_ALLOCATED_QTY", deltaValue } },
                        new Dictionary<string, string>() { { "SHIPPING_ORDER_ID", shippingorderid } },
                        isCancel,
                        execSql: _isEnableUnitWorkWrap ? _unitOfWorkWrap?.ExecuteSql : null) != 1)
                    {
                        throw new BusinessException(C.R("Processor_000036"));
                    }
                }
            }

            if (_options == null || !_options.ResetTotalOrderQty)
                return;

            // An orderQty of 0 means the lines are summed from the database without tracking.
            if (orderQty == 0)
            {
                var list = aiql.DataContext.shipping_order_detail.AsNoTracking().Where(s => s.SHIPPING_ORDER_ID == shippingorderid).ToList();
                orderQty = list.Sum(s => s.ORDER_QTY).Value;
            }

            // Written only when the loaded order's total differs or no order is loaded; the loaded
            // order's allocated and picked totals are passed with SHIPPING_ORDER_ID in the key
            // dictionary.
            if (Order == null || Order.TOTAL_ORDER_QTY != orderQty)
            {
                CommonMethod.ExecuteUpdateSqlCommand(
                        aiql,
                        "shipping_order",
                        new Dictionary<string, object>() { { "TOTAL_ORDER_QTY", orderQty } },
                        Order == null ? new Dictionary<string, object>() { { "SHIPPING_ORDER_ID", shippingorderid } } : new Dictionary<string, object>() { { "SHIPPING_ORDER_ID", shippingorderid }, { "TOTAL_ALLOCATED_QTY", Order.TOTAL_ALLOCATED_QTY }, { "TOTAL_PICKED_QTY", Order.TOTAL_PICKED_QTY } });
            }

        }

        /// <summary>
        /// Uses _pickDetails from the call that ran before it, summed from the cancel amounts when
        /// they were handed on.
        /// </summary>
        protected override void UpdateOrderInfo()
        {
            var qty = _pickDetails.Sum(n => n.ALLOCATED_QTY).GetValueOrDefault();

            if (_pickDetailsDic != null)
            {
                qty = _pickDetails.Sum(s => _pickDetailsDic[s]);
            }

            UpdateOrderInfo(qty);
        }

        /// <summary>
        /// Only picks still in New may be cancelled in full.
        /// </summary>
        private void CheckPickStatus(shipping_pick_detail pick)
        {
            if (!pick.ORDER_STATUS_SC.Equals(OrderStatus.New))
            {
                throw new BusinessException(C.R("Processor_Inv_000012"));
            }
        }

        /// <summary>
        /// A cancel amount above the pick's allocation throws; a null ALLOCATED_QTY compares false,
        /// so the check passes.
        /// </summary>
        private void CheckAllocatedCancelQty(shipping_pick_detail pick, decimal? allocateQty)
        {
            if (pick.ALLOCATED_QTY < allocateQty)
            {
                throw new BusinessException(C.R("取消分配量大于分配量,无法取消分配"));
            }
        }

        private void CheckAllocatedQty(decimal allocatedQty)
        {
            if (allocatedQty <= 0)
            {
                throw new BusinessException(C.R("Processor_000037"));
            }
        }

        /// <summary>
        /// Does nothing without options or without AssignCreateTime.
        /// </summary>
        private void SetDefaultValue(shipping_pick_detail pickDetail)
        {
            if (_options != null)
            {
                if (_options.AssignCreateTime != null)
                {
                    pickDetail.CREATED_DATE = _options.AssignCreateTime;
                }
            }
        }

        /// <summary>
        /// Allocates stock for one matched row using only its stock keys and targets, through the
        /// unit of work wrap when that is on, else through _execSql. Rows flagged
        /// IS_EXCEED_ALLOCATE Y are not allocated.
        /// </summary>
        private void UpdateInventory(InvTransRecord invTransRecord, ShippingPickDetailQueryDTO item)
        {
            if (item.IS_EXCEED_ALLOCATE == "Y")
                return;

            var pickDetail = new shipping_pick_detail
            {
                OWNER_ID = item.OWNER_ID,
                SKU_OWNER_ID = item.SKU_OWNER_ID,
                SKU_ID = item.SKU_ID,
                LOT = item.LOT,
                KEY_LOT = item.KEY_LOT,
                LOC = item.LOC,
                LPN_ID = item.LPN_ID,
                CASE_ID = item.CASE_ID,
                TO_LOC = item.TO_LOC,
                TO_LPN_ID = item.TO_LPN_ID,
                TO_CASE_ID = item.TO_CASE_ID,
            };

            invTransRecord.ExecuteSpInventory(aiql,
                         pickDetail,
                         "shipping_pick_detail",
                         "N",
                         InvOperationType.Allocate,
                         item.ALLOCATED_QTY.GetValueOrDefault(),
                         updateSql: _isEnableUnitWorkWrap ? _unitOfWorkWrap?.ExecuteSql : _execSql,
                         inventoryExecuteType: this.InventoryExecuteType,
                         newUnitofWork: _isEnableUnitWorkWrap ? _unitOfWorkWrap : null
                         );

        }

        /// <summary>
        /// A release is an Allocate operation with the negated quantity: qty when given, else the
        /// pick's ALLOCATED_QTY, so 8 is sent as -8.
        /// </summary>
        private void CancelInventory(InvTransRecord invTransRecord, shipping_pick_detail pick, decimal? qty = null)
        {
            // Through the unit of work's wrap when it is on, as UpdateInventory allocates.
            invTransRecord.ExecuteSpInventory(aiql,
                                              pick,
                                              "shipping_pick_detail",
                                              "N",
                                              InvOperationType.Allocate,
                                              CommonMethod.GetDecReduce(0, qty ?? pick.ALLOCATED_QTY),
                                              updateSql: _isEnableUnitWorkWrap ? _unitOfWorkWrap?.ExecuteSql : _execSql,
                                              inventoryExecuteType: this.InventoryExecuteType,
                                              newUnitofWork: _isEnableUnitWorkWrap ? _unitOfWorkWrap : null);
        }

        /// <summary>
        /// The committed quantity includes unpicked wave task quantity. At or under ORDER_QTY the
        /// check passes; above it, the line fails when ExceedQty is below the committed quantity.
        /// Example: ORDER_QTY 100, committed 104 and ExceedQty 105 pass, while committed 106
        /// throws.
        /// </summary>
        private void CheckExceedDeliver()
        {
            var qty = CommonMethod.GetDecPlus(_detail.ALLOCATED_QTY, _detail.PICKED_QTY, _detail.SHIPPED_QTY, WavePickTaskUnpickedQty);

            if (qty <= _detail.ORDER_QTY.GetValueOrDefault())
            {
                return;
            }

            if (ExceedQty < qty)
            {
                throw new BusinessException(string.Format("{0},{1}," + C.R("Processor_000038"), _detail.SHIPPING_ORDER_ID, _detail.LINE_ID));
            }
        }

        /// <summary>
        /// Runs the base status check now and sets _isCheckFlow, which makes every later
        /// CheckShippingOrderStatus call return at once.
        /// </summary>
        public void CheckShippingOrder(bool isForward = false)
        {
            base.CheckShippingOrderStatus(isForward);
            this._isCheckFlow = true;
        }

        protected override void CheckShippingOrderStatus(bool isForward = false)
        {
            if (_isCheckFlow)
                return;

            //如果是作业分配那就要跳过状态限制
            if (!_isCheckFlow && !IsProcessIgnoreStatus)
            {
                // Applies only to allocation: a line past New that is not Cancelled or Closed must
                // still have open quantity after allocated, picked, shipped and unpicked wave task
                // quantity. Example: 100 ordered with 60 allocated, 30 picked and 10 on tasks
                // leaves 0, which throws.
                if (!isForward)
                {
                    if (this._detail.ORDER_STATUS_SC != OrderStatus.New
                    && this._detail.ORDER_STATUS_SC != CommonStatus.Cancelled
                    && this._detail.ORDER_STATUS_SC != CommonStatus.Closed)
                    {
                        var str = this._detail.ORDER_QTY - this._detail.ALLOCATED_QTY - this._detail.PICKED_QTY - this._detail.SHIPPED_QTY - WavePickTaskUnpickedQty;
                        if (str <= 0)
                        {
                            throw new BusinessException(C.R("Processor_000039"));
                        }
                    }
                }
            }

            // The base check also runs, unless _isCheckFlow was set.
            base.CheckShippingOrderStatus(isForward);
        }

        private void GetPreallocated(List<ShippingPickDetailQueryDTO> shippingpicklist)
        {
        }

        public void SetInventoryRestrict(InventoryRestrictDTO inventoryRestrict)
        {
            this.inventoryRestrict = inventoryRestrict;
        }

        /// <summary>
        /// Reduces the pick by the cancelled amount. With nothing picked, shipped or allocated left
        /// it is deleted; otherwise aiqi.GetShippingPickdetailStatus recalculates its status.
        /// Example: 10 allocated and 4 cancelled leave 6 on a kept pick.
        /// </summary>
        private void RemoveOrResetPick(shipping_pick_detail f, decimal qty)
        {
            f.ALLOCATED_QTY = CommonMethod.GetDecReduce(f.ALLOCATED_QTY, qty);
            if (f.PICKED_QTY == 0 && f.SHIPPED_QTY == 0 && f.ALLOCATED_QTY == 0)
            {
                aiqm.Delete(f);
            }
            else
            {
                f.ORDER_STATUS_SC = aiqi.GetShippingPickdetailStatus(f.PICK_ID, aiqh, f);
            }
        }
        /// <summary>
        /// Whether a pick belongs to the registered line, by order id and line id.
        /// </summary>
        private bool IsDetailPick(shipping_pick_detail q) => q.SHIPPING_ORDER_ID == this._detail.SHIPPING_ORDER_ID && q.ORDER_LINE_ID == this._detail.LINE_ID;
        private bool IsDetailLinePick(shipping_pick_detail q) => q.SHIPPING_ORDER_ID == this._detail.SHIPPING_ORDER_ID && q.ORDER_LINE_ID == this._detail.LINE_ID;
    }
}

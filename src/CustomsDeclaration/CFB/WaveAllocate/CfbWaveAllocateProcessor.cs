/*
 * Allocates inventory to a wave's shipping order lines. A line can be filled from a chain of
 * replacement SKUs, and from storage stock through over-allocation with replenishment. Exceute
 * cuts each line down to its still-open quantity and then runs rounds per order group:
 * CalcSkuIdsBySkuReplace rewrites lines to the round's SKU, CalcuateOrderAndGroup buckets them by
 * promotion and customer group, and DoExecute filters stock by expiry cut-off and location usage,
 * allocates normal stock, then over-allocates storage stock. FillNewDetails feeds allocated
 * quantities, in original-SKU units, back into orderDetailAllocateQty so the next round asks only
 * for what is left. Afterwards whole-LPN rows are sent back to their source location, snapshots
 * and inventory quantities are restored, and replenishment requests for the same location are
 * merged before the base Process and SaveMessage run.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.EnumerableExtend;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.Order;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Setting.AllocateRule;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.CacheData;
using SCM.WMS7.Service.Outbound.Inv;
namespace SCM.WMS7.Service.CustomsDeclaration.CFB.WaveAllocate
{
    public partial class CfbWaveAllocateProcessor : WaveAllocateProcessor
    {
        /// <summary>
        /// Result rows produced by GenerateDetails across all rounds of one Exceute. Exceute casts
        /// it to List&lt;ShippingPickDetailQueryDTO&gt;, so the list InitGenerateDetailData returns
        /// has to be of that type or the cast throws.
        /// </summary>
        private IList allocatResultData;
        /// <summary>
        /// Active sku_replenishment settings for the SKUs of the current replacement round only.
        /// They are reloaded before each round and looked up by owner and SKU in GetValidInv and
        /// GetGeneralInv, where a hit narrows stock to the setting's LOC.
        /// </summary>
        private List<sku_replenishment> skuReps;
        private CrudRepositoryBase _repo;

        /// <summary>
        /// Per original SKU, the replacement chain from ISkuReplaceService: entry i is the SKU
        /// tried in round i. CalcSkuIdsBySkuReplace reads entry 0 in the first round for every line
        /// with open quantity, so each such line's SKU needs a non-empty chain here or the indexer
        /// throws.
        /// </summary>
        private Dictionary<string, List<SkuReplaceRatioQty>> skuReplaces;

        /// <summary>
        /// Sets up what the members below read and nothing else sets: the repository, the SKU pack
        /// service and the storage location usages (the "StorageLoc" code the tree gives for storage
        /// locations, beside the PieceLoc/CasePieceLoc pick usages listed in BuildInvsByReplenishment).
        /// </summary>
        public CfbWaveAllocateProcessor(IWmsWorkContext unity) : base(unity)
        {
            _repo = unity.Resolve<CrudRepositoryBase>();
            skuPackService = unity.Resolve<ISkuPackService>();
            storageLocUsage = new List<string> { "StorageLoc" };
        }
        /// <summary>
        /// Turns on replacement-SKU support in the per-detail allocation processor, in line with
        /// the replacement rounds that Exceute runs.
        /// </summary>
        protected override void SetOptions(AllocationProcessor detailProcessor)
        {
            detailProcessor.SetOptions(new ShippingOrderOptions() { IsSupportReplaceSku = true });
        }

        /// <summary>
        /// Every line of the groups passed to the latest DoExecute call. FillNewDetails looks
        /// result rows up here by order and line to read the replacement ratio kept in
        /// TOTAL_GROSS_WGT.
        /// </summary>
        private List<v_shipping_detail_list> allDetails;
        /// <summary>
        /// Result rows collected per LPN_ID by FillNewDetails, accumulating over every round of one
        /// Exceute.
        /// </summary>
        private Dictionary<string, List<ShippingPickDetailQueryDTO>> lpnAllocateQty;
        /// <summary>
        /// Quantity already allocated per order line, counted in the line's original SKU units
        /// (allocated quantity times replacement ratio). CalcSkuIdsBySkuReplace subtracts it to
        /// find what a later round still has to cover.
        /// </summary>
        private Dictionary<v_shipping_detail_list, decimal> orderDetailAllocateQty;
        private List<vinventory> useInvs;
        /// <summary>
        /// Arrival date of the first order as text. When it is set, FillSkuRepUdf writes it into
        /// UDF1 of every replenishment request.
        /// </summary>
        private string requestArrivalDate;
        /// <summary>
        /// Order of the first detail. Its REQUEST_ARRIVAL_DATE drives every expiry cut-off, which
        /// CheckRequestArrivalDateIsSame makes representative by requiring one shared date across
        /// the wave.
        /// </summary>
        private string FirstOrderId { get; set; }
        /// <summary>
        /// LPNs whose whole positive inventory is taken by this wave's allocations. Their rows pick
        /// straight from the source location, and ProcessSkuRepRepeat and SetExceedInfo skip them
        /// when building replenishment.
        /// </summary>
        private List<string> fullLpnIds;
        private replenishment_template _template;
        /// <summary>
        /// Replenishment template of the wave template, loaded on first read and cached. A null
        /// lookup result is not cached, so a later read queries again.
        /// </summary>
        protected replenishment_template RepTemplate
        {
            get
            {
                if (_template == null)
                {
                    _template = _repo.GetByID<replenishment_template>(waveTemplateData.GetWaveTemplate()?.REPLENISHMENT_TEMPLATE_ID);
                }
                return _template;
            }
        }

        /// <summary>
        /// Order types (ORDER_TYPE_SC) whose lines may move past round 0 to replacement SKUs. Init
        /// sets it and IsCannotReplace reads it.
        /// </summary>
        private List<string> skuReplaceOrderType;

        /// <summary>
        /// Allocation engine for the normal pass. It is configured once per Exceute and also handed
        /// to overAllocateProcess.
        /// </summary>
        private AllocateInvProcessor allocateInvProcess;
        private Dictionary<string, decimal> invInfo;
        /// <summary>
        /// Each inventory seen in DoExecute, mapped to its AVAILABLE_QTY before this wave lowered
        /// it. The first value recorded wins, and Exceute writes these back once allocation ends so
        /// the in-memory reductions do not remain on the inventories.
        /// </summary>
        private Dictionary<vinventory, decimal> orgianlInvs;
        private allocate_rule_detail ruleDetailUnique;
        private ISkuPackService skuPackService;
        /// <summary>
        /// Per merged replenishment key, the original inventories it draws from.
        /// ProcessSkuRepRepeat builds it, and Exceute hands it to the exceed processor when it is
        /// not empty.
        /// </summary>
        private Dictionary<vinventory, List<vinventory>> invMovePickInvs;
        /// <summary>
        /// Location usages counted as storage. They decide the storage half of
        /// BuildInvsByReplenishment and are the only usage GetExceedInv keeps.
        /// </summary>
        private List<string> storageLocUsage;

        /// <summary>
        /// Splits lines into buckets keyed by a string. Key "0" holds lines whose SKU has a
        /// sku_rule with IS_SALE_PROMPTION "Y"; keys "1", "2" and "3" hold the remaining lines by
        /// their order's CUSTOMER_GROUP. Empty buckets are never added, and a line whose order is
        /// not among the wave order data lands in no customer bucket. Example: promotion SKU P on
        /// orders of groups 加盟 and 直营 gives "0" with all P lines, then "1" and "2" with the other
        /// lines of each order.
        /// </summary>
        private Dictionary<string, List<v_shipping_detail_list>> GenerateOrderDetailGroupKey(List<v_shipping_detail_list> details)
        {
            Dictionary<string, List<v_shipping_detail_list>> dictionary = new Dictionary<string, List<v_shipping_detail_list>>();
            var kk = relatedData.GetWaveOrderDatas();
            List<sku_rule> list = ownerInfo.GetSkuRules(owner.OWNER_ID, details.Select((v_shipping_detail_list n) => n.SKU_ID).Distinct().ToArray());
            List<string> SalePromptionSkuIDs = list?.Where(l => l.IS_SALE_PROMPTION == "Y")?.Select(r => r.SKU_ID)?.Distinct().ToList();

            // Starts as all lines, so when there are no promotion SKUs every line goes on to the
            // customer buckets.
            List<v_shipping_detail_list> salePrmptionDetails = details, nonPromptionDetails = new List<v_shipping_detail_list>();
            if (SalePromptionSkuIDs != null && SalePromptionSkuIDs.Any())
            {
                var salePrmptionDetailss = details.Where(kp => SalePromptionSkuIDs.Contains(kp.SKU_ID))?.ToList();
                if (salePrmptionDetailss != null && salePrmptionDetailss.Any())
                {
                    dictionary.Add("0", salePrmptionDetailss);
                }

                salePrmptionDetails = details.Where(kp => !SalePromptionSkuIDs.Contains(kp.SKU_ID))?.ToList();
            }

            nonPromptionDetails = new List<v_shipping_detail_list>();

            // Groups the wave's orders by the key from GenerateOrderGroupKey. Each key then maps
            // to the order ids of one customer group and is added at most once.
            foreach (KeyValuePair<string, List<string>> orderKey in
                kk.GroupBy((v_shipping_list n) => GenerateOrderGroupKey(n.CUSTOMER_GROUP)).ToDictionary((IGrouping<string, v_shipping_list> n) => n.Key,
                    (IGrouping<string, v_shipping_list> n) => n.Select((v_shipping_list p) => p.SHIPPING_ORDER_ID).ToList()))
            {
                nonPromptionDetails = salePrmptionDetails.Where(kp => orderKey.Value.Contains(kp.SHIPPING_ORDER_ID))?.ToList();
                if (nonPromptionDetails != null && nonPromptionDetails.Any())
                {
                    dictionary.Add(orderKey.Key, nonPromptionDetails);
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Maps a customer group name to a bucket key: "加盟" gives "1", "直营" gives "2", and anything
        /// else, null included, gives "3". The digits also fix the bucket order, because
        /// CalcuateOrderAndGroup sorts the keys as strings.
        /// </summary>
        private string GenerateOrderGroupKey(string key)
        {
            string text = "3";
            if (key == "加盟")
            {
                text = "1";
            }
            else if (key == "直营")
            {
                text = "2";
            }
            return text;
        }
        /// <summary>
        /// Runs the bucketing above and, for each bucket in key order ("0" first), builds a
        /// ProcessResult with the bucket's lines and their lot groups. An empty input returns an
        /// empty dictionary, which Exceute treats as the end of a group's replacement rounds.
        /// </summary>
        protected Dictionary<string, ProcessResult> CalcuateOrderAndGroup(List<v_shipping_detail_list> details)
        {
            Dictionary<string, ProcessResult> dictionary = new Dictionary<string, ProcessResult>();
            if (!details.Any())
            {
                return dictionary;
            }
            string allocatedRuleId = this.waveTemplateData.GetWaveTemplate().ALLOCATED_RULE_ID;
            List<allocate_rule_detail> list = airi.GetAllocateRuleDetails(allocatedRuleId).Where((allocate_rule_detail n) => n.IS_ACTIVE == "Y").ToList();
            foreach (KeyValuePair<string, List<v_shipping_detail_list>> item in GenerateOrderDetailGroupKey(details).OrderBy((KeyValuePair<string, List<v_shipping_detail_list>> n) => n.Key))
            {
                IOrderDetailGroup detailGroup = GetDetailGroup();
                List<v_shipping_detail_list> value = item.Value;
                // Only the first active rule detail's FORCED_MATCHING is used, split on commas
                // into the field names for lot grouping. With no active detail, or an empty value,
                // grouping gets an empty list.
                List<GroupLotVOrderDetailList> groups = detailGroup.Group(value, (list.Count > 0 && !string.IsNullOrEmpty(list[0].FORCED_MATCHING)) ? list[0].FORCED_MATCHING.Split(',').ToList() : new List<string>());
                SortOrder(groups);
                ProcessResult processResult = new ProcessResult
                {
                    Details = value,
                    Groups = groups
                };
                ValidateOther(value);
                dictionary.Add(item.Key, processResult);
            }
            return dictionary;
        }
        /// <summary>
        /// Reorders each group's lines by the wave's order sequence and then by LINE_ID. Orders
        /// missing from the sequence map get -1, so they sort before every sequenced order.
        /// </summary>
        private void SortOrder(List<GroupLotVOrderDetailList> groups)
        {
            var orderSequence = relatedData.GetOrderSequence(); 
            foreach (GroupLotVOrderDetailList item in groups)
            {
                item.Items = (from n in item.Items orderby orderSequence.ContainsKey(n.SHIPPING_ORDER_ID) ? orderSequence[n.SHIPPING_ORDER_ID] : -1 select n).ThenBy((v_shipping_detail_list n) => n.LINE_ID).ToList();
            }
        }
        /// <summary>
        /// Throws unless the wave's orders reduce to exactly one distinct arrival date, comparing
        /// the date part only. A wave with no orders also throws, because the count is then zero.
        /// The expiry logic reads only FirstOrderId's date, which is why the dates must agree.
        /// </summary>
        private void CheckRequestArrivalDateIsSame()
        {
            if (_repo.GetQueryableByQuery<shipping_order>(n => ShippingOrderIds.Contains(n.SHIPPING_ORDER_ID), false)
                .Select(n => n.REQUEST_ARRIVAL_DATE.Value.Date).Distinct().Count() != 1)
            {
                throw new BusinessException("波次单" + this.waveId + "订单到货日期不一致");
            }
        }

        /// <summary>
        /// Wave id of the running Exceute, used in error messages and in the replenishment task
        /// options.
        /// </summary>
        private string waveId;
        /// <summary>
        /// The order of steps matters here. Replacement chains and open quantities must be in place
        /// before the rounds, whole-LPN detection must follow allocation, and ProcessSkuRepRepeat
        /// must see the final fullLpnIds before replenishment is created.
        /// </summary>
        public override void Exceute(string waveId)
        {
            Reset();
            this.waveId = waveId;
            searchInvCollect = DataCollectFactory.Create(FunctionName.WaveAllocate, WaveAllocateStep.QueryInv.Code());
            // Uses the base overload that takes the wave id. Its Details and Groups are the
            // wave-wide lines that the rounds below re-bucket.
            ProcessResult ret = CalcuateOrderAndGroup(waveId);
            CheckRequestArrivalDateIsSame();
            FirstOrderId = ret.Details.FirstOrDefault()?.SHIPPING_ORDER_ID;
            requestArrivalDate = _repo.Get<shipping_order>(n => n.SHIPPING_ORDER_ID == this.FirstOrderId, false).REQUEST_ARRIVAL_DATE?.ToString();
            var skuReplaceService = unity.Resolve<ISkuReplaceService>();

            // 记录下更新前的数量用于匹配库存
            var allSkuId = ret.Details.Select(x => x.SKU_ID).Distinct().ToList();
            // One chain per distinct SKU of the wave, keyed by the SKU as ordered. It is fetched
            // once and reused by every round.
            skuReplaces = allSkuId.ToDictionary(n => n, n => skuReplaceService.GetAllSkuReplaceRatioQty(this.owner.OWNER_ID, n));

            var allPackIds = ownerInfo.GetSkus(owner.OWNER_ID, allSkuId.ToArray()).Select(n => n.PACK_ID).ToList();
            skuPackService.Register(allPackIds);

            DataSnapshotService ds = unity.Resolve<DataSnapshotService>();
            // The four quantity columns are snapshotted before the loop below rewrites them, and
            // ds.Recovery near the end of Exceute puts them back.
            ds.Snapshot<v_shipping_detail_list>(ret.Details, "ORDER_QTY");
            ds.Snapshot<v_shipping_detail_list>(ret.Details, "ALLOCATED_QTY");
            ds.Snapshot<v_shipping_detail_list>(ret.Details, "PICKED_QTY");
            ds.Snapshot<v_shipping_detail_list>(ret.Details, "SHIPPED_QTY");
            foreach (var detail in ret.Details)
            {
                // ORDER_QTY becomes the still-open quantity and the other three columns are
                // zeroed, so allocation asks only for what is left. Example: ordered 10 with 2
                // allocated, 3 picked and 1 shipped gives ORDER_QTY 4. A null ORDER_QTY stays
                // null.
                detail.ORDER_QTY = detail.ORDER_QTY - (detail.ALLOCATED_QTY ?? 0);
                detail.ORDER_QTY = detail.ORDER_QTY - (detail.PICKED_QTY ?? 0);
                detail.ORDER_QTY = detail.ORDER_QTY - (detail.SHIPPED_QTY ?? 0);
                detail.ALLOCATED_QTY = 0;
                detail.PICKED_QTY = 0;
                detail.SHIPPED_QTY = 0;
            }

            // Copies taken after the reduction keep each line's open quantity and original SKU
            // fields. They are needed because CalcSkuIdsBySkuReplace rewrites SKU_ID, SKU_NAME,
            // PACK_ID, ORDER_QTY and TOTAL_GROSS_WGT on the live lines every round.
            var copyDetails = new List<v_shipping_detail_list>();
            foreach (var i in ret.Details)
            {
                v_shipping_detail_list newi = new v_shipping_detail_list();
                SCM.WMS7.DTO.AutoMapper.Extend(newi, i);
                copyDetails.Add(newi);
            }
            // Keyed by copy and valued by its open quantity. ORDER_QTY.Value throws if a line's
            // quantity is null.
            var thatDetails = copyDetails.ToDictionary(n => n, n => n.ORDER_QTY.Value);

            bool IsAllocateData = false;
            this.fullLpnIds = new List<string>();

            this.allocatResultData = InitGenerateDetailData();
            this.orderDetailAllocateQty = new Dictionary<v_shipping_detail_list, decimal>();
            this.lpnAllocateQty = new Dictionary<string, List<ShippingPickDetailQueryDTO>>();


            //逻辑策略对象
            allocateInvProcess = unity.Resolve<AllocateInvProcessor>();
            allocateInvProcess.SetOptions(new AllocateInvOptions()
            {
                RecordAllocatedInv = IsRecordAllocatedInvInAllocateInvProcessor,
                IsKeepInvAvailableQty = true,
                RotationRuleId = waveTemplateData.GetWaveTemplate()?.ROTATION_RULE
            });
            allocateInvProcess.SetRecordInvFields(UniqueKeyFields);
            overAllocateProcess = GetOverAllocateProcess();
            overAllocateProcess.SetInvProcess(allocateInvProcess);
            this.invInfo = new Dictionary<string, decimal>();
            this.orgianlInvs = new Dictionary<vinventory, decimal>();

            var allocateRuleId = this.waveTemplateData.GetWaveTemplate().ALLOCATED_RULE_ID;
            this.ruleDetailUnique = _repo.Get<allocate_rule_detail>(n => n.ALLOCATE_RULE_ID == allocateRuleId && n.IS_ACTIVE == "Y", true);
            var rule = GetAllocationRuleInvProvide();
            // Each group runs replacement rounds. Round idx asks for the idx-th SKU of each line's
            // chain, for whatever earlier rounds left open, until no line has anything left to ask
            // for.
            foreach (GroupLotVOrderDetailList group in ret.Groups)
            {
                int idx = 0;
                while (true)
                {
                    // Rewrites group.Items in place to the round's SKU and quantity and returns
                    // the SKU ids to allocate. An empty result ends this group's rounds.
                    var allocateSkuIds = CalcSkuIdsBySkuReplace(group.Items, orderDetailAllocateQty, skuReplaces, idx);
                    if (allocateSkuIds.Count == 0)
                    {
                        break;
                    }

                    this.skuReps = _repo.GetByQuery<sku_replenishment>(n => allocateSkuIds.Contains(n.SKU_ID) && n.OWNER_ID == this.owner.OWNER_ID && n.IS_ACTIVE == "Y", true, true);

                    // Drops the lines that CalcSkuIdsBySkuReplace set to zero. Because group.Items
                    // is replaced by the filtered list, those lines stay out of every later round
                    // for this group.
                    group.Items = group.Items.Where(x => allocateSkuIds.Contains(x.SKU_ID) && x.ORDER_QTY > 0)?.ToList();
                    // Re-buckets the round's lines by promotion and customer group. Each bucket is
                    // then allocated separately, in key order.
                    var calcuateOutRet = CalcuateOrderAndGroup(group.Items);
                    if (calcuateOutRet.Count == 0)
                    {
                        break;
                    }

                    foreach (var retKv in calcuateOutRet)
                    {
                        // The flag turns true once any bucket of any round allocates something,
                        // and it never turns back.
                        IsAllocateData = DoExecute(retKv.Value.Groups, allocateSkuIds, rule).IsAllocateData | IsAllocateData;
                    }

                    // Undoes the round's rewrite. Each remaining line gets back its open quantity
                    // and original SKU fields from the copy with the same order and line, so the
                    // next round starts again from the original SKU's chain. The quantity
                    // allocated so far is not lost, because orderDetailAllocateQty carries it.
                    foreach (var d in group.Items)
                    {
                        var _kw = thatDetails.FirstOrDefault(n => n.Key.SHIPPING_ORDER_ID == d.SHIPPING_ORDER_ID && n.Key.LINE_ID == d.LINE_ID);

                        d.ORDER_QTY = thatDetails[_kw.Key];
                        d.SKU_ID = _kw.Key.SKU_ID;
                        d.SKU_NAME = _kw.Key.SKU_NAME;
                        d.PACK_ID = _kw.Key.PACK_ID;
                        d.TOTAL_GROSS_WGT = _kw.Key.TOTAL_GROSS_WGT;
                    }
                    idx++;
                }
            }

            #region Check
            CheckAlllocateData(IsAllocateData);
            #endregion

            // Rows with a source location in PICK_UDF10 (set by FillOrgLoc) and a real LPN are the
            // candidates for whole-LPN picking.
            List<ShippingPickDetailQueryDTO> allocatDetailWithInv = ((List<ShippingPickDetailQueryDTO>)allocatResultData).Where(n => !string.IsNullOrEmpty(n.PICK_UDF10) && !string.IsNullOrEmpty(CommonMethod.GetRealString(n.LPN_ID))).ToList();

            var lpnGroups = allocatDetailWithInv.GroupBy(n => n.LPN_ID).ToDictionary(n => n.Key, n => n.ToList());
            var lpnIds = lpnGroups.Keys;
            // Sums INV_QTY per LPN, counting only rows with a positive quantity.
            var lpnInvs = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>((n) => lpnIds.Contains(n.LPN_ID) && n.INV_QTY > 0, false).ToList().GroupBy(n => n.LPN_ID).ToDictionary(n => n.Key, n => n.Sum(p => p.INV_QTY));
            foreach (KeyValuePair<string, List<ShippingPickDetailQueryDTO>> item in lpnGroups)
            {
                string key = item.Key;
                if (!lpnInvs.ContainsKey(key))
                    continue;
                // When the wave takes exactly the LPN's whole quantity, its rows pick directly
                // from the source location. LOC becomes PICK_UDF10, PICK_UDF10 is cleared, and
                // KEY_LOT comes from the matching original inventory. Example: an LPN holding 12
                // and 8 in two rows, with allocations of 12 and 8, qualifies; with allocations of
                // 12 and 5 its rows are left as they are.
                if (lpnInvs[key] == item.Value.Sum(n => n.ALLOCATED_QTY))
                {
                    item.Value.ForEach(n =>
                    {
                        n.LOC = string.IsNullOrEmpty(n.PICK_UDF10) ? n.LOC : n.PICK_UDF10;
                        n.PICK_UDF10 = string.Empty;
                        n.KEY_LOT = this.orgianlInvs.Keys.FirstOrDefault(p => p.LOT == n.LOT && p.LOC == n.LOC && p.LPN_ID == n.LPN_ID && p.CASE_ID == n.CASE_ID)?.KEY_LOT;
                    });
                    fullLpnIds.Add(key);
                }
            }

            // Restores the four snapshotted columns. Each touched inventory's AVAILABLE_QTY is
            // then put back to the value recorded before allocation, since the passes above
            // lowered it in memory.
            ds.Recovery();
            foreach (var i in this.orgianlInvs)
            {
                i.Key.AVAILABLE_QTY = i.Value;
            }

            if (this.overAllocateProcess != null)
            {
                this.overAllocateProcess.IsAllowPartReplenishment = this.IsAllowPartExecute;
            }
            // Must run after fullLpnIds is final and before CreateReplenishment. It leaves out
            // whole-LPN entries, merges the rest by location, and builds invMovePickInvs, which
            // the next line reads.
            ProcessSkuRepRepeat();
            // The exceed processor has to be a WaveAllocateExceedAllocateProcess here, because as
            // returns null for any other type.
            if (invMovePickInvs.Keys.Count > 0)
            {
                (overAllocateProcess as WaveAllocateExceedAllocateProcess).SetInvMovePickInvs(invMovePickInvs);
            }
            //检查超拨是否需要创建补货任务
            overAllocateProcess?.CreateReplenishment(GetExcessStockupStatus());
            this.Process();

            SaveMessage(waveId);
        }
        /// <summary>
        /// Marks exceed-allocated rows, except those on whole-LPN inventory, with their
        /// replenishment task from overAllocateProcess. A row with no task is skipped when partial
        /// execution is allowed; it keeps IS_EXCEED_ALLOCATE "Y" and gets no REPLENISHMENT_ID.
        /// Without partial execution, a missing task raises a BusinessException naming the
        /// inventory and the target location.
        /// </summary>
        protected override void SetExceedInfo()
        {
            if (shippingPickDetailWithInvs != null)
            {
                foreach (var item in shippingPickDetailWithInvs)
                {
                    if (fullLpnIds.Contains(item.Key.LPN_ID))
                    {
                        continue;
                    }
                    foreach (ShippingPickDetailQueryDTO shippingPickDetailQueryDTO in item.Value)
                    {
                        shippingPickDetailQueryDTO.IS_EXCEED_ALLOCATE = "Y";
                        var replenshmentId = this.overAllocateProcess.GetReplenshmentId(item.Key, shippingPickDetailQueryDTO.LOC);
                        if (IsAllowPartExecute && string.IsNullOrEmpty(replenshmentId))
                        {
                            continue;
                        }
                        if (string.IsNullOrEmpty(replenshmentId))
                        {
                            throw new BusinessException($"库存[{item.Key.LOT},{item.Key.LOC},{item.Key.LPN_ID},{item.Key.CASE_ID}]至货位[{shippingPickDetailQueryDTO.LOC}]未生成补货任务");
                        }
                        shippingPickDetailQueryDTO.REPLENISHMENT_ID = replenshmentId;
                        shippingPickDetailQueryDTO.REPLENISHMENT_STATUS = ReplenishmentStatus.New.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// 处理sku换货已经生成的补货任务
        /// </summary>
        private void ProcessSkuRepRepeat()
        {
            var exceedAllocates = this.overAllocateProcess?.GetExceedAllocates();
            Dictionary<vinventory, List<ReplenishmentPreViewRequestDTO>> newExceedAllocates = new Dictionary<vinventory, List<ReplenishmentPreViewRequestDTO>>();
            Dictionary<string, vinventory> signleExceedAllocates= new Dictionary<string, vinventory>();
            HashSet<vinventory> originalInvs = new HashSet<vinventory>();
            invMovePickInvs= new Dictionary<vinventory, List<vinventory>>();
            // Entries whose keys share LOC, LPN_ID and CASE_ID, once lot fields are cleared,
            // collapse into one. The first key seen becomes the representative, and later keys add
            // to its request.
            foreach (var kw in exceedAllocates)
            {
                var repKey = kw.Key;
                if (fullLpnIds.Contains(repKey.LPN_ID))
                {
                    continue;
                }

                //clean lot key info
                repKey.LOT = string.Empty;
                ClernLotInfo(repKey);
                string invKey = BuildInvKey(repKey);
                var originals= this.overAllocateProcess.GetOrginalInvs(kw.Key);
                // Repeat location key: the representative takes over. If it has requests, each
                // original inventory not yet seen adds this key's INV_QTY and AVAILABLE_QTY to the
                // representative and joins its move list, and this key's RepTaskQty total is added
                // onto the representative's first request. Example: 6 on the representative and 4
                // here give one request of 10. If the representative has no requests, it simply
                // takes this key's requests.
                if (signleExceedAllocates.ContainsKey(invKey))
                {
                    repKey = signleExceedAllocates[invKey];
                    if (newExceedAllocates[repKey].Count > 0)
                    {
                        foreach (var original in originals)
                        {
                            if (!originalInvs.Contains(original))
                            {
                                originalInvs.Add(original);
                                repKey.INV_QTY += kw.Key.INV_QTY;
                                repKey.AVAILABLE_QTY = repKey.AVAILABLE_QTY + kw.Key.AVAILABLE_QTY;
                                invMovePickInvs[repKey].Add(original);
                            }
                        }
                        newExceedAllocates[repKey].First().RepTaskQty = newExceedAllocates[repKey].First().RepTaskQty + kw.Value.Sum(n => n.RepTaskQty);
                    }
                    else
                    {
                        newExceedAllocates[repKey].AddRange(kw.Value);
                    }
                }
                else
                {
                    // First sighting: its originals are marked as seen, so later keys do not count
                    // them again, and it becomes the representative for invKey.
                    foreach (var original in originals)
                    {
                        originalInvs.Add(original);
                    }
                    signleExceedAllocates.Add(invKey, repKey);
                    newExceedAllocates.Add(kw.Key, kw.Value);
                    invMovePickInvs.Add(kw.Key, originals);
                }
            }
            // Requests are stamped before SetExceedAllocates replaces the processor's set with the
            // merged one.
            FillSkuRepUdf(newExceedAllocates);
            this.overAllocateProcess.SetExceedAllocates(newExceedAllocates);
        }

        private void ClernLotInfo(vinventory inv)
        {
            string[] names = typeof(LotAttributeEditDTO).GetProperties().Select(n => n.Name).ToArray();
            CommonMethod.ClearProperties(inv, names);
        }

        /// <summary>
        /// Every request of every key gets the same UDFSettingDTO instance, with UDF1 set to the
        /// first order's arrival date. Nothing is stamped when that date is empty.
        /// </summary>
        private void FillSkuRepUdf(Dictionary<vinventory, List<ReplenishmentPreViewRequestDTO>> newExceedAllocates)
        {
            if (string.IsNullOrEmpty(requestArrivalDate))
                return;
            UDFSettingDTO uf = new UDFSettingDTO()
            {
                UDF1 = requestArrivalDate
            };

            foreach(var k in newExceedAllocates.SelectMany(n=>n.Value))
            {
                k.UDFSetting = uf;
            }
        }

        /// <summary>
        /// 根据替代规则挑出每次需要分配的SkuIds
        /// 同时会更新订单的sku信息和订单数量
        /// </summary>
        /// <param name="details"></param>
        /// <param name="allocateQty">已经分配的数量</param>
        /// <param name="skuReplaces"></param>
        /// <param name="skuReplaceIdx">替代规则序列号,从0开始</param>
        /// <returns></returns>
        private List<string> CalcSkuIdsBySkuReplace(List<v_shipping_detail_list> details, Dictionary<v_shipping_detail_list, decimal> allocateQty, Dictionary<string, List<SkuReplaceRatioQty>> skuReplaces, int skuReplaceIdx)
        {
            HashSet<string> skuIds = new HashSet<string>();
            foreach (var detail in details)
            {
                // The allocated-so-far entry is matched by order and line, not by object. With no
                // match, a new empty detail is used; no key matches it, so nothing is subtracted.
                var shippintDetail = allocateQty.FirstOrDefault(n => n.Key.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.Key.LINE_ID == detail.LINE_ID).Key
                    ?? new v_shipping_detail_list();
                // Both sides are in original-SKU units, because ORDER_QTY here holds the restored
                // open quantity of the original SKU.
                decimal shippingQty = detail.ORDER_QTY.Value - (allocateQty.ContainsKey(shippintDetail) ? allocateQty[shippintDetail] : 0);
                // A fully covered line is zeroed and skipped, so its SKU is not asked for in this
                // round.
                if (shippingQty == 0)
                {
                    detail.ORDER_QTY = 0;
                    continue;
                }

                if (IsCannotReplace(skuReplaces, skuReplaceIdx, detail))
                {
                    // 不允许替代时，将订单数量置为0，不影响其他sku的分配
                    detail.ORDER_QTY = 0;
                    continue;
                }

                // Example: open 10, 4 already allocated, and ratio 2 for this round's SKU.
                // ORDER_QTY becomes (10 - 4) / 2 = 3 of the replacement SKU, and TOTAL_GROSS_WGT
                // carries the ratio 2, so FillNewDetails can convert allocations back (3 × 2 = 6).
                // The division is decimal, so an uneven ratio leaves a fractional quantity, and a
                // ratio of 0 throws.
                var repQty = skuReplaces[detail.SKU_ID][skuReplaceIdx];
                detail.SKU_ID = repQty.SkuId;
                // SKU_NAME and PACK_ID fall back to the line's own values when the chain entry has
                // none.
                detail.SKU_NAME = repQty.SkuName ?? detail.SKU_NAME;
                detail.PACK_ID = repQty.PackId ?? detail.PACK_ID;
                detail.ORDER_QTY = shippingQty / repQty.ReplaceRatioQty;
                detail.TOTAL_GROSS_WGT = repQty.ReplaceRatioQty;

                skuIds.Add(detail.SKU_ID);
            }

            return skuIds.ToList();
        }

        /// <summary>
        /// 此时明细可能已经材了一部分，那么剩余没拣的部分就不会替代成其他的sku
        /// </summary>
        /// <param name="skuReplaces"></param>
        /// <param name="skuReplaceIdx"></param>
        /// <param name="d"></param>
        /// <returns></returns>
        private bool IsCannotReplace(Dictionary<string, List<SkuReplaceRatioQty>> skuReplaces, int skuReplaceIdx, v_shipping_detail_list d)
        {
            // Round 0 is never blocked, because the whole test is ANDed with skuReplaceIdx != 0. A
            // later round is blocked when the order type is not in skuReplaceOrderType, the SKU
            // has no chain, or the chain is too short. Example: a chain of two entries allows
            // rounds 0 and 1 and blocks round 2. skuReplaceOrderType.Contains is called even in
            // round 0, so Init must have set the list.
            return (!skuReplaceOrderType.Contains(d.ORDER_TYPE_SC)
                || !skuReplaces.ContainsKey(d.SKU_ID) || skuReplaces[d.SKU_ID].Count <= skuReplaceIdx) && skuReplaceIdx != 0;
        }

        /// <summary>
        /// Works in four passes over the groups: collect and filter stock per SKU against the first
        /// rule detail, work out distribution quantities, allocate normal stock, then over-allocate
        /// storage stock for SKUs still open. indexMap carries each group's filtered stock from one
        /// pass to the next.
        /// </summary>
        protected virtual ProcessResult DoExecute(List<GroupLotVOrderDetailList> groups, List<string> allocateSkuIds, IAllocationRuleInvProvide ruleInvProvide)
        {
            IWaveGenerateProcessData waveGenerateProcessData = CreateGenerateProcess(generateProcessFactory);
            var allocateRuleId = this.waveTemplateData.GetWaveTemplate().ALLOCATED_RULE_ID;

            ruleInvProvide.Register(allocateRuleId, ExcuteMode);

            ProcessResult processResult = new ProcessResult();
            Dictionary<GroupLotVOrderDetailList, List<WaveOrderDistributeInfo>> lotShippings = new Dictionary<GroupLotVOrderDetailList, List<WaveOrderDistributeInfo>>();
            Dictionary<GroupLotVOrderDetailList, Dictionary<allocate_rule_detail, List<Tuple<string, List<vinventory>>>>> indexMap = new Dictionary<GroupLotVOrderDetailList, Dictionary<allocate_rule_detail, List<Tuple<string, List<vinventory>>>>>();

            List<allocate_rule_detail> ruleDetails = null;

            foreach (GroupLotVOrderDetailList group in groups)
            {
                // Distribution rows for the group's lines. Their open totals per SKU go to the
                // rule provider before it is asked for rule details.
                var newGinfo = waveGenerateProcessData.Generate(group.Items);
                // allDetails is overwritten with every group's lines on each pass of this loop, so
                // FillNewDetails can find any line of this call.
                allDetails = groups.SelectMany(g => g.Items).ToList();
                ruleInvProvide.SetAllocateQtyDatas(newGinfo.GroupBy(n => n.SKU_ID).Select(n => new AllocationRuleInvProvideQtyData()
                {
                    SkuId = n.Key,
                    Qty = n.Sum(m => m.ORDER_QTY - m.DISTRIBUTED_QTY)
                }).ToList());
                lotShippings.Add(group, newGinfo);
                indexMap.Add(group, new Dictionary<allocate_rule_detail, List<Tuple<string, List<vinventory>>>>());

                // Only SKUs of the current round are queried, in batches of BatchProcessSkuIdCount
                // SKU ids.
                BatchProcess<IGrouping<string, WaveOrderDistributeInfo>> batchProcess = new BatchProcess<IGrouping<string, WaveOrderDistributeInfo>>(newGinfo.Where(n => allocateSkuIds.Contains(n.SKU_ID)).GroupBy(n => n.SKU_ID).ToList(), BatchProcessSkuIdCount);
                while (!batchProcess.IsProcessEnd)
                {
                    var dins = batchProcess.GetProcessData();
                    List<string> skuIds = dins.ToDictionary(n => n.Key, n => n.ToList()).Keys.ToList();
                    ruleDetails = ruleInvProvide.GetRuleDetails(owner.OWNER_ID, group.Lot, TrackingLotFields, this.waveTemplateData.GetWaveTemplate()?.ROTATION_RULE);
                    CheckHasAllocateRuleDetails(allocateRuleId, ruleDetails);
                    // Only the first returned rule detail is used for stock, and it becomes the
                    // group's single indexMap key.
                    var ruleDetailFirst = ruleDetails.First();
                    var ruleDetailSkuIds = ruleInvProvide.GetInvs(ruleDetailFirst, skuIds).GroupBy(n => n.SKU_ID);

                    if (!indexMap[group].ContainsKey(ruleDetailFirst))
                    {
                        indexMap[group].Add(ruleDetailFirst, new List<Tuple<string, List<vinventory>>>());
                    }
                    foreach (var ginkv in ruleDetailSkuIds)
                    {
                        // Filters stock by the expiry cut-off of FirstOrderId, then by location
                        // usage or replenishment location.
                        var validInvs = GetValidInv(FirstOrderId, ginkv.ToList(), ginkv.Key, owner.OWNER_ID);

                        //保存原始库存 用于超拨
                        foreach (var valid in validInvs)
                        {
                            // Pre-allocation AVAILABLE_QTY is recorded only the first time an
                            // inventory appears as a key. Later rounds therefore cannot overwrite
                            // the original with a value already lowered by this wave.
                            if (!orgianlInvs.ContainsKey(valid))
                            {
                                orgianlInvs.Add(valid, valid.AVAILABLE_QTY.GetValueOrDefault());
                            }
                        }
                        indexMap[group][ruleDetailFirst].Add(new Tuple<string, List<vinventory>>(ginkv.Key, validInvs));
                    }
                }
            }

            foreach (GroupLotVOrderDetailList group in groups)
            {
                List<WaveOrderDistributeInfo> lotShipping = lotShippings[group];
                Dictionary<allocate_rule_detail, List<Tuple<string, List<vinventory>>>> currInfo = indexMap[group];
                // Second pass: base CalcDistributeQty runs per SKU that has stock; SKUs whose
                // filtered stock is empty are skipped.
                BatchProcess<IGrouping<string, WaveOrderDistributeInfo>> batchProcess = new BatchProcess<IGrouping<string, WaveOrderDistributeInfo>>(lotShipping.GroupBy(n => n.SKU_ID).ToList(), BatchProcessSkuIdCount);
                while (!batchProcess.IsProcessEnd)
                {
                    Dictionary<string, List<WaveOrderDistributeInfo>> processData = batchProcess.GetProcessData().ToDictionary(n => n.Key, n => n.ToList());
                    foreach (allocate_rule_detail ruleDetail in currInfo.Keys)
                    {
                        foreach (Tuple<string, List<vinventory>> ginDetail in currInfo[ruleDetail].Where(n => processData.ContainsKey(n.Item1)))
                        {
                            string skuid = ginDetail.Item1;
                            List<vinventory> invs = ginDetail.Item2;

                            List<WaveOrderDistributeInfo> skuDistributeInfos = processData[skuid];
                            if (!invs.Any())
                            {
                                continue;
                            }

                            CalcDistributeQty(skuid, skuDistributeInfos, invs, ruleDetail);
                        }
                    }
                }
            }

            #region Replenishment
            // Third pass: allocates each row's WAIT_DISTRIBUTE_QTY from normal stock, then records
            // which SKUs still have open rows.
            Dictionary<GroupLotVOrderDetailList, List<string>> processSkuIds = new Dictionary<GroupLotVOrderDetailList, List<string>>();
            foreach (GroupLotVOrderDetailList group in groups)
            {
                processSkuIds.Add(group, new List<string>());
                List<WaveOrderDistributeInfo> lotShipping = lotShippings[group];
                Dictionary<allocate_rule_detail, List<Tuple<string, List<vinventory>>>> currInfo = indexMap[group];
                BatchProcess<IGrouping<string, WaveOrderDistributeInfo>> batchProcess = new BatchProcess<IGrouping<string, WaveOrderDistributeInfo>>(lotShipping.GroupBy(n => n.SKU_ID).ToList(), BatchProcessSkuIdCount);
                while (!batchProcess.IsProcessEnd)
                {
                    Dictionary<string, List<WaveOrderDistributeInfo>> processData = batchProcess.GetProcessData().ToDictionary(n => n.Key, n => n.ToList());
                    List<string> skuIds = processData.Keys.ToList();
                    foreach (allocate_rule_detail ruleDetail in currInfo.Keys)
                    {
                        foreach (var ginDetail in currInfo[ruleDetail].Where(n => processData.ContainsKey(n.Item1)))
                        {
                            string skuid = ginDetail.Item1;
                            List<vinventory> invs = ginDetail.Item2;

                            allocateInvProcess.SetSku(owner.SKU_OWNER_ID, skuid);
                            List<WaveOrderDistributeInfo> waveDistributeInfos = processData[skuid];

                            // When the SKU has a replenishment setting, only stock at its LOC is
                            // used here; storage stock is left for the exceed pass.
                            invs = GetGeneralInv(invs, this.skuReps.FirstOrDefault(n => n.OWNER_ID == this.owner.OWNER_ID && n.SKU_ID == skuid));

                            if (invs.Any())
                            {
                                foreach (WaveOrderDistributeInfo item in waveDistributeInfos)
                                {
                                    if (item.WAIT_DISTRIBUTE_QTY == 0)
                                    {
                                        continue;
                                    }

                                    // Order context for the engine: the row's own order, or the
                                    // first assigned order when the row has none. The detail is
                                    // set only when the row carries a LINE_ID.
                                    orderRelatedData.Register(item.SHIPPING_ORDER_ID ?? item.ORDER_ASSIGN_INFO_LIST.First().SHIPPING_ORDER_ID);
                                    if (item.LINE_ID != null)
                                        allocateInvProcess.SetShippingOrder(orderRelatedData.GetVOrder(), orderRelatedData.GetVDetail(item.LINE_ID.Value));

                                    // SurplusQty is what the engine could not place. The row's
                                    // counters are updated from it, result rows are generated, and
                                    // the used stock's AVAILABLE_QTY is lowered so later rows and
                                    // rounds see less.
                                    List<AllocateInvData> allocateInvDatas = allocateInvProcess.AllocateInv(ruleDetail, invs, item.WAIT_DISTRIBUTE_QTY, true);
                                    RecalcProcessDataAndRemoveSkuId(item, allocateInvProcess.SurplusQty);
                                    GenerateDetails(item, allocateInvDatas, this.allocatResultData, false);

                                    ReduceInvAvailableQty(allocateInvDatas);
                                }

                                // Completed rows drop out, and a SKU with no rows left is removed
                                // from skuIds. The loop over rule details stops once the batch has
                                // no SKU left.
                                waveDistributeInfos.RemoveAll((WaveOrderDistributeInfo n) => n.IsDistributedCompleted());
                                if (waveDistributeInfos.Count == 0)
                                {
                                    skuIds.Remove(skuid);
                                }
                            }
                        }
                        if (skuIds.Count == 0)
                        {
                            break;
                        }
                    }
                    // SKUs still listed are the ones over-allocation may cover. They include batch
                    // SKUs with no stock entry in indexMap, which no pass removes.
                    processSkuIds[group].AddRange(skuIds);
                }
            }
            #endregion

            #region Exceed

            // Fourth pass, run only when the exceed processor allows it. Open SKUs with a valid
            // replenishment setting are over-allocated from storage-location stock, and their rows
            // are generated with the exceed flag.
            if (overAllocateProcess.IsAllowExceedAllocated())
            {
                foreach (GroupLotVOrderDetailList group in groups)
                {
                    List<string> skuIds = processSkuIds[group];
                    if (skuIds.Count > 0)
                    {
                        skuIds = overAllocateProcess.GetValidSkuReps(owner.SKU_OWNER_ID, skuIds).Select(n => n.SKU_ID).Distinct().ToList();
                        if (skuIds.Count > 0)
                        {
                            var processData = lotShippings[group].GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
                            BatchProcess<string> batchProcess = new BatchProcess<string>(skuIds, BatchProcessSkuIdCount);
                            while (!batchProcess.IsProcessEnd)
                            {
                                var batchSkuIds = batchProcess.GetProcessData();
                                foreach (var ginDetail in indexMap[group].SelectMany(n => n.Value).Where(n => batchSkuIds.Contains(n.Item1)))
                                {
                                    string skuid = ginDetail.Item1;
                                    List<vinventory> invs = ginDetail.Item2;

                                    invs = GetExceedInv(invs, storageLocUsage);
                                    // ruleDetails holds the list from the most recent batch of the
                                    // first pass.
                                    overAllocateProcess.Init(owner.SKU_OWNER_ID, skuid, ruleDetails, invs, group.Lot, TrackingLotFields, UniqueKeyFields, new ReplenishmentTaskOptions() { WaveId = this.waveId, IsRecordAllDisposeResult = true, IsRecordLpnInvs = true });
                                    if ((overAllocateProcess).IsValid)
                                    {
                                        List<WaveOrderDistributeInfo> skuDistributeInfos = processData[skuid];
                                        // Skipped when the storage stock has no available
                                        // quantity.
                                        if (invs.Sum(n => n.AVAILABLE_QTY) > decimal.Zero)
                                        {
                                            overAllocateProcess.Allocate(skuDistributeInfos);
                                            foreach (WaveOrderDistributeInfo item in skuDistributeInfos)
                                            {
                                                List<AllocateInvData> allocateInvDatas = overAllocateProcess.GetAllocateInvDatas(item);

                                                //重新生成一笔明细数据
                                                GenerateDetails(item, allocateInvDatas, this.allocatResultData, true);

                                                // The quantity is taken from the original
                                                // inventories behind the exceed inventory, not from
                                                // the exceed inventory itself.
                                                ReduceExceedInvAvailableQty(allocateInvDatas, overAllocateProcess);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            #endregion

            // The result list is shared by all rounds of one Exceute, so this is true once any
            // earlier call has produced rows, not only this call.
            processResult.IsAllocateData = this.allocatResultData.Count > 0;
            return processResult;
        }

        /// <summary>
        /// Empty override, so no distribute-rule check runs for this processor.
        /// </summary>
        protected override void CheckDistributeRuleValid(List<WaveOrderDistributeInfo> distributeInfos)
        {
        }

        /// <summary>
        /// Spreads each allocation over the original inventories behind its exceed inventory,
        /// taking as much as each has, in order. Example: originals with 5 and 8 available and 7
        /// allocated end at 0 and 6. Any quantity beyond their total is left unapplied.
        /// </summary>
        private void ReduceExceedInvAvailableQty(List<AllocateInvData> allocationData, IWaveExceedAllocateProcess overAllocateProcess)
        {
            foreach (var a in allocationData)
            {
                var skuInvs = overAllocateProcess.GetOrginalInvs(a.Inv);
                decimal allocQty = a.AllocatedQty;
                foreach (var inv in skuInvs)
                {
                    var tempAllocted = Math.Min(inv.AVAILABLE_QTY.Value, allocQty);
                    if (tempAllocted == 0)
                        continue;
                    inv.AVAILABLE_QTY = inv.AVAILABLE_QTY - tempAllocted;
                    allocQty -= tempAllocted;
                    if (allocQty == 0)
                        break;
                }
            }
        }

        /// <summary>
        /// Example: 10 waiting with a surplus of 4 adds 6 to DISTRIBUTED_QTY and leaves
        /// WAIT_DISTRIBUTE_QTY at 4.
        /// </summary>
        private void RecalcProcessDataAndRemoveSkuId(WaveOrderDistributeInfo data, decimal surplusQty)
        {
            data.DISTRIBUTED_QTY += data.WAIT_DISTRIBUTE_QTY - surplusQty;
            data.WAIT_DISTRIBUTE_QTY = surplusQty;
        }

        /// <summary>
        /// Each result row gets REPLACE_RATIO_QTY from its line's TOTAL_GROSS_WGT. ALLOCATED_QTY
        /// times that ratio is added to orderDetailAllocateQty, the original-SKU amount the next
        /// replacement round subtracts. Example: 3 allocated at ratio 2 adds 6. Rows are also
        /// collected per LPN_ID in lpnAllocateQty.
        /// </summary>
        protected override void FillNewDetails(List<ShippingPickDetailQueryDTO> spds)
        {
            foreach (var detail in spds.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID }))
            {
                var tempDetail = this.allDetails.FirstOrDefault(n => n.SHIPPING_ORDER_ID == detail.Key.SHIPPING_ORDER_ID && n.LINE_ID == detail.Key.ORDER_LINE_ID);
                var ratioQty = tempDetail.TOTAL_GROSS_WGT;
                detail.ForEach(n =>
                {
                    n.REPLACE_RATIO_QTY = ratioQty;
                    if (!this.orderDetailAllocateQty.ContainsKey(tempDetail))
                    {
                        this.orderDetailAllocateQty.Add(tempDetail, 0);
                    }
                    this.orderDetailAllocateQty[tempDetail] = this.orderDetailAllocateQty[tempDetail] + (n.ALLOCATED_QTY ?? 0) * n.REPLACE_RATIO_QTY.Value;
                });
            }

            foreach (var n in spds.GroupBy(n => n.LPN_ID))
            {
                if (this.lpnAllocateQty.ContainsKey(n.Key))
                {
                    this.lpnAllocateQty[n.Key].AddRange(n.ToList());
                }
                else
                {
                    this.lpnAllocateQty.Add(n.Key, n.ToList());
                }
            }
        }

        /// <summary>
        /// Keeps the inventory's location in PICK_UDF10. Exceute later uses it to send whole-LPN
        /// rows back to that location.
        /// </summary>
        protected override void FillOrgLoc(ShippingPickDetailQueryDTO spd, vinventory inv)
        {
            spd.PICK_UDF10 = inv.LOC;
        }

        /// <summary>
        /// The expiry filter runs first, then the location filter, both against the current round's
        /// SKU.
        /// </summary>
        private List<vinventory> GetValidInv(string orderId, List<vinventory> skuInvs, string skuId, string ownerId)
        {
            skuInvs = FilterByOrderArrivalDate(orderId, skuInvs, skuId, ownerId);

            #region 货位补货
            skuInvs = BuildInvsByReplenishment(skuInvs, this.skuReps.FirstOrDefault(n => n.OWNER_ID == ownerId && n.SKU_ID == skuId));
            #endregion

            return skuInvs;
        }

        /// <summary>
        /// SKUs with lot template "NEC" skip expiry filtering here and in HasExpireDate.
        /// </summary>
        private bool IsNoCheckLotExpireDate(string skuId, string ownerId)
        {
            var lotTemplateId = ownerInfo.GetSku(ownerId, skuId, false)?.LOT_TEMPLATE_ID;
            return "NEC" == lotTemplateId;
        }

        /// <summary>
        /// Keeps stock expiring on or after the cut-off from GetExDate; once a cut-off exists,
        /// stock without an EXPIRE_DATE is dropped. With no cut-off, or an "NEC" template, the list
        /// is returned unchanged. Example: arrival on the 1st with a day count of 30 gives the
        /// 31st, so stock expiring the 31st stays and stock expiring the 30th goes.
        /// </summary>
        private List<vinventory> FilterByOrderArrivalDate(string orderId, List<vinventory> skuInvs, string skuId, string ownerId)
        {
            if (IsNoCheckLotExpireDate(skuId, ownerId))
            {
                return skuInvs;
            }

            var exDate = GetExDate(orderId, skuId, ownerId);

            if (exDate != null)
            {
                return skuInvs.Where(n =>
                {
                    DateTime? dt1 = n.EXPIRE_DATE;
                    var dt2 = exDate;
                    if (!dt1.HasValue || !dt2.HasValue)
                    {
                        return false;
                    }
                    return dt1.GetValueOrDefault() >= dt2.GetValueOrDefault();
                }).ToList();
            }

            return skuInvs;
        }

        /// <summary>
        /// The expiry cut-off for an order's SKU, as GroupInvByCustomerType works it out: the order's
        /// REQUEST_ARRIVAL_DATE plus the SKU's day count (SKU_UDF4 for a Transfer order, otherwise
        /// SKU_UDF3 for a franchise customer and SKU_UDF2 for the others); null when the order has no
        /// arrival date or the SKU no day count.
        /// </summary>
        private DateTime? GetExDate(string orderId, string skuId, string ownerId)
        {
            var order = _repo.Get<shipping_order>(n => n.SHIPPING_ORDER_ID == orderId, false);
            if (order?.REQUEST_ARRIVAL_DATE == null)
            {
                return null;
            }
            sku_udf skuUdf = ownerInfo.GetSkuUdf(ownerId, skuId);
            string days = order.ORDER_TYPE_SC == "Transfer" ? skuUdf?.SKU_UDF4
                : GetCustomType(order.CUSTOMER_ID) == "1" ? skuUdf?.SKU_UDF3 : skuUdf?.SKU_UDF2;
            if (string.IsNullOrEmpty(days))
            {
                return null;
            }
            // int.Parse throws on a day count that is not an integer, and the time of day is
            // dropped from the result.
            return order.REQUEST_ARRIVAL_DATE.Value.AddDays(int.Parse(days)).Date;
        }

        /// <summary>
        /// Without a replenishment setting, stock at PieceLoc or CasePieceLoc locations is listed
        /// first, then storage stock. With a setting, stock at the setting's LOC comes first, then
        /// storage stock held on a real LPN. Only positive AVAILABLE_QTY counts, stock at other
        /// location usages is dropped, and Distinct removes rows listed twice.
        /// </summary>
        private List<vinventory> BuildInvsByReplenishment(List<vinventory> skuInvs, sku_replenishment skuRep)
        {
            bool isReplenishment = skuRep != null;
            List<vinventory> invs = new List<vinventory>();
            var locs= skuInvs.Select(n => n.LOC).Distinct().ToList();
            List<location> thatLocs = _repo.GetQueryableByQuery<location>(n => locs.Contains(n.LOC), false).ToList();
            if (!isReplenishment)
            {
                //拣货位
                List<string> pickLocUsage = new List<string>() { "PieceLoc", "CasePieceLoc" };
                List<string> pickLocs = thatLocs.Where(n => pickLocUsage.Contains(n.LOC_USAGE_SC)).Select(n => n.LOC).ToList();
                invs.AddRange(skuInvs.Where(n => pickLocs.Contains(n.LOC) && n.AVAILABLE_QTY > 0));

                //存储位
                List<string> storageLocs = thatLocs.Where(n => storageLocUsage.Contains(n.LOC_USAGE_SC)).Select(n => n.LOC).ToList();
                invs.AddRange(skuInvs.Where(n => storageLocs.Contains(n.LOC) && n.AVAILABLE_QTY > 0));
            }
            else
            {
                invs.AddRange(skuInvs.Where(n => skuRep.LOC == n.LOC && n.AVAILABLE_QTY > 0).ToList());
                List<string> storageLocs = thatLocs.Where(n => storageLocUsage.Contains(n.LOC_USAGE_SC)).Select(n => n.LOC).ToList();
                invs.AddRange(skuInvs.Where(n => storageLocs.Contains(n.LOC) && n.AVAILABLE_QTY > 0 && !string.IsNullOrEmpty(CommonMethod.GetRealString(n.LPN_ID))));
            }
            return invs.Distinct().ToList();
        }

        /// <summary>
        /// A null setting returns the list unchanged; otherwise only positive stock at the
        /// setting's LOC is kept.
        /// </summary>
        private List<vinventory> GetGeneralInv(List<vinventory> skuInvs, sku_replenishment skuRep)
        {
            if (skuRep == null)
                return skuInvs;
            return skuInvs.Where(n => skuRep.LOC == n.LOC && n.AVAILABLE_QTY > 0).ToList();
        }

        /// <summary>
        /// Keeps stock whose location has one of the given usages, as read from the location table.
        /// </summary>
        private List<vinventory> GetExceedInv(List<vinventory> skuInvs, List<string> locUsage)
        {
            var locs = skuInvs.Select(n => n.LOC).Distinct().ToList();
            locs = _repo.GetQueryableByQuery<location>(n => locs.Contains(n.LOC) && locUsage.Contains(n.LOC_USAGE_SC), false).Select(n => n.LOC).ToList();
            return skuInvs.Where(n => locs.Contains(n.LOC)).ToList();
        }

        /// <summary>
        /// Lowers each used inventory by the allocated amount, capped at its available quantity.
        /// Example: 3 available and 5 allocated leaves 0.
        /// </summary>
        private void ReduceInvAvailableQty(List<AllocateInvData> allocationData)
        {
            foreach (var a in allocationData)
            {
                var tempAllocted = Math.Min(a.Inv.AVAILABLE_QTY.Value, a.AllocatedQty);
                if (tempAllocted == 0)
                    continue;
                a.Inv.AVAILABLE_QTY = a.Inv.AVAILABLE_QTY - tempAllocted;
            }
        }

        /// <summary>
        /// Location key LOC|LPN_ID|CASE_ID, used to merge exceed entries; null parts become empty
        /// text.
        /// </summary>
        private string BuildInvKey(vinventory inv)
        {
            return inv.LOC + '|' + inv.LPN_ID + '|' + inv.CASE_ID;
        }

        #region 订单级别拆分库存


        /// <summary>
        /// Requires store-level allocation with a distribute rule, otherwise it throws. It splits
        /// rows and stock by customer type and expiry band and runs CalcDistributeQty per bucket.
        /// After each bucket, WAIT_DISTRIBUTE_QTY is folded into DISTRIBUTED_QTY, so a row listed
        /// again in a later bucket starts from what is already covered. The saved DISTRIBUTED_QTY
        /// values are put back at the end.
        /// </summary>
        private List<Tuple<WaveOrderDistributeInfo, List<vinventory>>> CustomizedCalcDistributeQty(string skuId, List<WaveOrderDistributeInfo> distributeInfos, List<vinventory> invs, allocate_rule_detail rule)
        {
            var ret = new List<Tuple<WaveOrderDistributeInfo, List<vinventory>>>();
            if (this.waveTemplateData.Template.ALLOCATED_LEVEL != AllocatedLevel.StoreId.OrdinalCode()
                || string.IsNullOrEmpty(this.waveTemplateData.Template.DISTRIBUTE_RULE_ID))
            {
                throw new BusinessException("分货规则为空层级不是按门店分配");
            }

            List<CustomerTypeDistributeInfo> temp = GroupInvByCustomerType(skuId, distributeInfos, invs);

            #region 记录原始分配数量，因为按时效分配库存时会分配两遍
            var bakQty = distributeInfos.ToDictionary(n => n, n => n.DISTRIBUTED_QTY);
            foreach (var cinfo in temp)
            {
                CalcDistributeQty(skuId, cinfo.DistributeInfos, cinfo.Invs, rule);
                foreach (var x in cinfo.DistributeInfos)
                {
                    x.DISTRIBUTED_QTY += x.WAIT_DISTRIBUTE_QTY;
                }
            }
            foreach(var kw in bakQty)
            {
                kw.Key.DISTRIBUTED_QTY = kw.Value;
            }
            #endregion

            return ret;
        }

        /// <summary>
        /// Pairs each customer-type slice of the lines with its expiry cut-off. Without a sku_rule,
        /// all lines share one slice with no cut-off. With one, lines of 加盟 customers get the UDF3
        /// date and all other lines the UDF2 date, or both slices get the UDF4 date for a Transfer
        /// first order. The dates stay null when the SKU has no expiry handling or a Transfer order
        /// lacks UDF4.
        /// </summary>
        private List<Tuple<DateTime?, List<v_shipping_detail_list>>> GroupInvByCustomerType(string skuId, List<v_shipping_detail_list> vdetails)
        {
            var result = new List<Tuple<DateTime?, List<v_shipping_detail_list>>>();
            sku_rule skuRule = ownerInfo.GetSkuRule(owner.OWNER_ID, skuId);
            sku_udf skuUdf = ownerInfo.GetSkuUdf(owner.OWNER_ID, skuId);

            #region 批次库存
            // The context is the first order, so its Transfer check applies to the whole wave.
            orderRelatedData.Register(this.FirstOrderId);

            shipping_order testOrder = orderRelatedData.GetOrder();
            #endregion

            if (skuRule == null)
            {
                if (!HasExpireDate(skuId))
                {
                    GetExpireDate(int.Parse(skuUdf?.SKU_UDF3));
                }
                result.Add(new Tuple<DateTime?, List<v_shipping_detail_list>>(null, vdetails));
            }
            else
            {
                DateTime? jiamengDate = null, zhiyingDate = null;
                if (HasExpireDate(skuId) && !(testOrder.ORDER_TYPE_SC == "Transfer" && string.IsNullOrEmpty(skuUdf?.SKU_UDF4)))
                {
                    if (testOrder.ORDER_TYPE_SC == "Transfer")
                    {
                        jiamengDate = GetExpireDate(int.Parse(skuUdf?.SKU_UDF4));
                        zhiyingDate = jiamengDate;
                    }
                    else
                    {
                        jiamengDate = GetExpireDate(int.Parse(skuUdf?.SKU_UDF3));
                        zhiyingDate = GetExpireDate(int.Parse(skuUdf?.SKU_UDF2));
                    }
                }
                string jiamengType = "1", zhiyingType = "2";
                var vdetailJiameng = vdetails.Where(n => GetCustomType(n.CUSTOMER_ID) == jiamengType)?.ToList();
                var vdetailZhiying = vdetails.Where(n => GetCustomType(n.CUSTOMER_ID) == zhiyingType)?.ToList();

                result.Add(new Tuple<DateTime?, List<v_shipping_detail_list>>(jiamengDate, vdetailJiameng));
                result.Add(new Tuple<DateTime?, List<v_shipping_detail_list>>(zhiyingDate, vdetailZhiying));
            }
            return result;
        }

        /// <summary>
        /// Builds the buckets for CustomizedCalcDistributeQty. With no expiry handling there is one
        /// bucket with all stock; without a sku_rule, one bucket with stock expiring on or after
        /// the UDF3 cut-off. Otherwise SpliteCustomerType splits the stock, using UDF4 for both
        /// types on a Transfer first order, or UDF3 and UDF2. int.Parse throws when the needed day
        /// count is missing or not an integer.
        /// </summary>
        private List<CustomerTypeDistributeInfo> GroupInvByCustomerType(string skuId, List<WaveOrderDistributeInfo> distributeInfos, List<vinventory> invs)
        {
            var temp = new List<CustomerTypeDistributeInfo>();
            if (!HasExpireDate(skuId))
            {
                temp.Add(new CustomerTypeDistributeInfo { DistributeInfos = distributeInfos, Invs = invs });
                return temp;
            }

            sku_rule skuRule = ownerInfo.GetSkuRule(owner.OWNER_ID, skuId);
            sku_udf skuUdf = ownerInfo.GetSkuUdf(owner.OWNER_ID, skuId);

            #region 批次库存
            orderRelatedData.Register(this.FirstOrderId);

            shipping_order testOrder = orderRelatedData.GetOrder();
            #endregion

            if (skuRule == null)
            {
                DateTime minDate = GetExpireDate(int.Parse(skuUdf?.SKU_UDF3));
                temp.Add(new CustomerTypeDistributeInfo { Type = string.Empty, DistributeInfos = distributeInfos, Invs = invs.Where(n => n.EXPIRE_DATE >= minDate)?.ToList() });
            }
            else
            {
                if (testOrder.ORDER_TYPE_SC == "Transfer")
                {
                    DateTime transferDate = GetExpireDate(int.Parse(skuUdf?.SKU_UDF4));
                    temp = SpliteCustomerType(distributeInfos, invs, transferDate, transferDate);
                }
                else
                {
                    DateTime jiamengDate = GetExpireDate(int.Parse(skuUdf?.SKU_UDF3));
                    DateTime zhiyingDate = GetExpireDate(int.Parse(skuUdf?.SKU_UDF2));
                    temp = SpliteCustomerType(distributeInfos, invs, jiamengDate, zhiyingDate);
                }
            }
            return temp;
        }

        /// <summary>
        /// Equal cut-offs: both types share one stock list. Earlier type "1" cut-off: type 1 rows
        /// get the band between the two dates, then the later stock, which type 2 rows also get; a
        /// later type "1" cut-off mirrors this. Example: cut-offs on the 10th (type 1) and 20th
        /// (type 2) mean stock expiring the 15th goes only to type 1, while stock expiring the 25th
        /// goes to type 1's second bucket and to type 2. Stock with no expiry date falls in no
        /// bucket.
        /// </summary>
        private List<CustomerTypeDistributeInfo> SpliteCustomerType(List<WaveOrderDistributeInfo> distributeInfos, List<vinventory> invs, DateTime jiamengDate, DateTime zhiyingDate)
        {
            var temp = new List<CustomerTypeDistributeInfo>();
            string jiamengType = "1", zhiyingType = "2";
            var disJiameng = distributeInfos.Where(n => GetCustomType(n.CUSTOMER_ID) == jiamengType)?.ToList();
            var disZhiying = distributeInfos.Where(n => GetCustomType(n.CUSTOMER_ID) == zhiyingType)?.ToList();
            if (jiamengDate == zhiyingDate)
            {
                var inv = invs.Where(n => n.EXPIRE_DATE >= jiamengDate)?.ToList();

                temp.Add(new CustomerTypeDistributeInfo { Type = jiamengType, DistributeInfos = disJiameng, Invs = inv });
                temp.Add(new CustomerTypeDistributeInfo { Type = zhiyingType, DistributeInfos = disZhiying, Invs = inv });
            }
            else if (jiamengDate < zhiyingDate)
            {
                var invJiameng = invs.Where(n => n.EXPIRE_DATE >= jiamengDate && n.EXPIRE_DATE < zhiyingDate)?.ToList();
                var invZhiying = invs.Where(n => n.EXPIRE_DATE >= zhiyingDate)?.ToList();

                temp.Add(new CustomerTypeDistributeInfo { Type = jiamengType, DistributeInfos = disJiameng, Invs = invJiameng });
                temp.Add(new CustomerTypeDistributeInfo { Type = jiamengType, DistributeInfos = disJiameng, Invs = invZhiying });

                temp.Add(new CustomerTypeDistributeInfo { Type = zhiyingType, DistributeInfos = disZhiying, Invs = invZhiying });
            }
            else
            {
                var invZhiying = invs.Where(n => n.EXPIRE_DATE >= zhiyingDate && n.EXPIRE_DATE < jiamengDate)?.ToList();
                var invJiameng = invs.Where(n => n.EXPIRE_DATE >= jiamengDate)?.ToList();

                temp.Add(new CustomerTypeDistributeInfo { Type = jiamengType, DistributeInfos = disJiameng, Invs = invJiameng });
                temp.Add(new CustomerTypeDistributeInfo { Type = zhiyingType, DistributeInfos = disZhiying, Invs = invZhiying });
                temp.Add(new CustomerTypeDistributeInfo { Type = zhiyingType, DistributeInfos = disZhiying, Invs = invJiameng });
            }
            return temp;
        }

        /// <summary>
        /// A bucket of distribution rows plus the stock they may draw on; Type is "1", "2" or
        /// empty.
        /// </summary>
        private class CustomerTypeDistributeInfo
        {
            public string Type { get; set; }
            public List<WaveOrderDistributeInfo> DistributeInfos { get; set; }

            public List<vinventory> Invs { get; set; }
        }

        private string GetCustomType(string customerId)
        {
            // Any customer not in the 加盟 group, including one that is not found, counts as "2".
            if (partnerInfo.GetCustomer(customerId)?.CUSTOMER_GROUP == "加盟") return "1";
            else return "2";
        }

        /// <summary>
        /// Cut-off equals the first order's REQUEST_ARRIVAL_DATE plus the given days, date part
        /// only; it throws if that order has no arrival date. Example: arrival at noon on the 1st
        /// plus 30 days gives midnight of the 31st.
        /// </summary>
        private DateTime GetExpireDate(int days)
        {
            orderRelatedData.Register(this.FirstOrderId);
            var dt = orderRelatedData.GetOrder().REQUEST_ARRIVAL_DATE;
            dt = dt.Value.AddDays(days);
            return dt.Value.Date;
        }
        /// <summary>
        /// True unless the first order lacks an arrival date or the SKU's lot template is "NEC".
        /// </summary>
        private bool HasExpireDate(string skuId)
        {
            orderRelatedData.Register(this.FirstOrderId);
            if (!orderRelatedData.GetOrder().REQUEST_ARRIVAL_DATE.HasValue)
                return false;

            ownerInfo.GetSkuUdf(owner.OWNER_ID, skuId);

            var lotTemplateId = ownerInfo.GetSku(this.owner.OWNER_ID, skuId, false)?.LOT_TEMPLATE_ID;
            if ("NEC" == lotTemplateId)
            {
                return false;
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Sets the order types allowed to use replacement SKUs. Call it before Exceute, since
        /// IsCannotReplace calls Contains on this list for every line with open quantity.
        /// </summary>
        public void Init(List<string> skuReplaceOrderType)
        {
            this.skuReplaceOrderType = skuReplaceOrderType;
        }
    }
}

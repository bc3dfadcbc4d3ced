/*
 * Checks that a shipping order of type ShippTransferToOW can take allocation, then picks stock for
 * it until the remaining load on its first equipment record is at most 1000 kg. Exceute runs the
 * order and equipment checks. GetProcessData searches the owner's stock by location, customer lot
 * attribute and SKU group, fills the SKU and location caches, and runs the LPN allocation
 * processor with the nested completion rule. It then stores the locations to hold and returns pick
 * details. surplusEquipmentWeight is reset at each allocation and lowered by each added LPN, so
 * BuildUdf belongs after GetProcessData.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Factory.Dock;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Provider;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.Allocate;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using System;
using System.Collections.Generic;
using System.Linq;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.Dradera.Allocate.TransferOrder {

    /// <summary>
    /// 配货
    /// </summary>
    public partial class GenerateShippingAllocateDetailAndPreProcess : IGenerateShippingAllocateDetailProcess {
        #region 参数
        /// <summary>
        /// Collaborators handed in by the constructor: the owner cache supplies SKU gross weights,
        /// the related data gives the order, partner and equipment, and invProvide and the LPN
        /// processor do the search and allocation.
        /// </summary>
        CacheOwnerInfo ownerInfo;
        CacheShippingOrderRelatedData orderRelatedData;
        AllocationInvProvide invProvide;
        AllocationProcessor allocationProcessor;
        AllocateLpnInvProcessor allocationLpnInvProcessor;

        /// <summary>
        /// Used only to resolve the location cache of this work context in PrepareLocation.
        /// </summary>
        IWmsWorkContext context;
        /// <summary>
        /// AllocateInvs binds the sort to the LPN processor and the filter to this instance before
        /// the processor uses them.
        /// </summary>
        AllocateLpnInv.AllocateLpnSort allocateLpnSort;
        AllocateLpnInv.AllocateLpnFilter allocateLpnFilter;
        /// <summary>
        /// Created in the constructor rather than injected, because it reads and writes this
        /// instance's private weight state.
        /// </summary>
        AllocateLpnComplete lpnComplete;

        /// <summary>
        /// 记入小车装载的剩余重量
        /// </summary>
        decimal surplusEquipmentWeight;

        /// <summary>
        /// Null until GetProcessData has run CalcHoldLocIds, so HoldLocIds returns null before
        /// that.
        /// </summary>
        List<string> needHoldLocIds;
        /// <summary>
        /// Distinct locations that AddResult has taken LPNs from; created on the first read of
        /// InvLocs and only appended to in this class.
        /// </summary>
        List<string> invLocs;

        public List<string> HoldLocIds => needHoldLocIds;

        public List<string> InvLocs => invLocs ?? (invLocs = new List<string>());
        #endregion

        /// <summary>The collaborators the fields above name, from the work context; the completion rule is this class's own.</summary>
        public GenerateShippingAllocateDetailAndPreProcess(IWmsWorkContext context, CacheOwnerInfo ownerInfo, CacheShippingOrderRelatedData orderRelatedData,
            AllocationInvProvide invProvide, AllocationProcessor allocationProcessor, AllocateLpnInvProcessor allocationLpnInvProcessor,
            AllocateLpnInv.AllocateLpnSort allocateLpnSort, AllocateLpnInv.AllocateLpnFilter allocateLpnFilter) {
            this.context = context;
            this.ownerInfo = ownerInfo;
            this.orderRelatedData = orderRelatedData;
            this.invProvide = invProvide;
            this.allocationProcessor = allocationProcessor;
            this.allocationLpnInvProcessor = allocationLpnInvProcessor;
            this.allocateLpnSort = allocateLpnSort;
            this.allocateLpnFilter = allocateLpnFilter;
            this.lpnComplete = new AllocateLpnComplete();
        }

        /// <summary>
        /// The remaining load (kg) at which the equipment counts as full: 1t, as BuildUdf's messages show
        /// ("剩余载重{1}kg<1t" / ">1t"); CheckEquimentWeight requires more than it.
        /// </summary>
        const decimal equipmentWeight = 1000;

        /// <summary>The order registered in the related data must exist (the later checks read it).</summary>
        private void CheckHasOrder() {
            // Runs first in Exceute because every later order check dereferences GetOrder()
            // without a null test.
            if (orderRelatedData.GetOrder() == null) {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在"), C.R("SHIPPING_ORDER_ID"), orderRelatedData.OrderId));
            }
        }

        /// <summary>The locations to hold after allocation (HoldLocIds): the source locations of the allocated stock, of those the search found.</summary>
        private void CalcHoldLocIds(List<string> allocatedLocIds, List<vinventory> searchedInvs) {
            // Keeps the allocated locations that also occur among the searched rows, in allocated
            // order; e.g. allocated [L1, L2] against searched rows at L2 and L3 gives [L2].
            needHoldLocIds = allocatedLocIds.Where(loc => searchedInvs.Any(n => n.LOC == loc)).ToList();
        }

        /// <summary>Loads the SKUs and SKU rules of the stock into the owner cache (the filter, sort and weights read them).</summary>
        private void PrepareSkuAndPack(List<vinventory> invs) {
            // Groups by SKU_OWNER_ID, falling back to OWNER_ID, which is the same key GetSkuWeight
            // uses to look the SKU up again.
            foreach (var owner in invs.GroupBy(n => n.SKU_OWNER_ID ?? n.OWNER_ID)) {
                var skuIds = owner.Select(n => n.SKU_ID).Distinct().ToArray();
                ownerInfo.AddSkus(owner.Key, skuIds);
                ownerInfo.AddSkuRules(owner.Key, skuIds);
            }
        }

        /// <summary>Loads the stock's locations into the location cache of this work context (AllocateLpnSort reads them).</summary>
        private void PrepareLocation(List<vinventory> invs) {
            context.Resolve<CacheLocationData>().Init(invs.Select(n => n.LOC).Distinct().ToList());
        }

        /// <summary>
        /// One pick per allocated inventory row, its whole available quantity, for the order: the order has no lines yet
        /// (CheckEmptyOrder); its lines are made from these picks and their line ids set back afterwards.
        /// </summary>
        private List<ShippingPickDetailQueryDTO> GenerateShippingPickDetails(List<vinventory> invs) {
            // Order fields come from the registered order and all others from the inventory row,
            // so two rows of one SKU give two picks.
            var order = orderRelatedData.GetOrder();
            return invs.Select(inv => new ShippingPickDetailQueryDTO {
                ORDER_STATUS_SC = OrderStatus.New.ToString(),
                ALLOCATED_QTY = inv.AVAILABLE_QTY,
                LOC = inv.LOC,
                LOT = inv.LOT,
                KEY_LOT = inv.KEY_LOT,
                LPN_ID = inv.LPN_ID,
                CASE_ID = inv.CASE_ID,
                WH_ID = order.WH_ID,
                SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID,
                OWNER_ID = inv.OWNER_ID,
                SKU_OWNER_ID = inv.SKU_OWNER_ID,
                SKU_ID = inv.SKU_ID,
                SKU_NAME = inv.SKU_NAME,
                PACK_ID = inv.PACK_ID
            }).ToList();
        }

        /// <summary>
        /// Validates only and changes nothing. CheckHasEquipmentDetails runs before
        /// CheckEquimentWeight, whose First() would throw on an empty equipment list.
        /// </summary>
        public void Exceute() {
            CheckHasOrder();
            CheckEmptyOrder();
            CheckOrderIsOpen();
            CheckOrderType();
            CheckOrderHasCustomer();

            CheckHasEquipmentDetails();
            CheckEquipmentType();
            CheckEquimentWeight();
        }

        private void CheckEmptyOrder() {
            // A count above zero means the order already has lines, and this process builds its
            // lines from scratch.
            if (orderRelatedData.GetOrder().SKU_COUNT > 0) {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已有出库明细"), C.R("SHIPPING_ORDER_ID"), orderRelatedData.OrderId, C.R("ORDER_TYPE_SC")));
            }
        }

        private void CheckOrderIsOpen() {
            // Only orders still in the New status pass.
            if (orderRelatedData.GetOrder().ORDER_STATUS_SC != OrderStatus.New) {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}不是开放"), C.R("SHIPPING_ORDER_ID"), orderRelatedData.OrderId, C.R("ORDER_STATUS_SC")));
            }
        }

        private void CheckOrderType() {
            // The type is compared to one fixed code; any other value, null included, fails.
            if (orderRelatedData.GetOrder().ORDER_TYPE_SC != "ShippTransferToOW") {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}有误"), C.R("SHIPPING_ORDER_ID"), orderRelatedData.OrderId, C.R("ORDER_TYPE_SC")));
            }
        }

        private void CheckOrderHasCustomer() {
            // The customer id is required because BuildLotCondition filters stock on LOT_ATTR13
            // equal to it.
            if (string.IsNullOrEmpty(orderRelatedData.GetParter().CUSTOMER_ID)) {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}不能为空"), C.R("SHIPPING_ORDER_ID"), orderRelatedData.OrderId, C.R("CUSTOMER_ID")));
            }
        }

        private void CheckHasEquipmentDetails() {
            if (orderRelatedData.GetEquipmentDetails().Count == 0) {
                throw new BusinessException(string.Format(C.R("{0}[{1}]设备信息不能为空"), C.R("SHIPPING_ORDER_ID"), orderRelatedData.OrderId, C.R("CUSTOMER_ID")));
            }
        }

        private void CheckEquipmentType() {
            // A single record with an empty equipment type fails the whole order.
            if (orderRelatedData.GetEquipmentDetails().Any(x => string.IsNullOrEmpty(x.EQUIPMENT_TYPE_ID))) {
                throw new BusinessException(string.Format(C.R("{0}存在设备类型为空记录"), C.R("SHIPPING_ORDER_ID")));
            }
        }

        private void CheckEquimentWeight() {
            // Only the first equipment record is checked and later weighed; a missing weight or
            // exactly 1000 kg fails, while 1000.01 kg passes.
            var equipmentDetail = orderRelatedData.GetEquipmentDetails().First();
            if (!equipmentDetail.TOTAL_GROSS_WEIGHT.HasValue || equipmentDetail.TOTAL_GROSS_WEIGHT.Value <= equipmentWeight) {
                throw new BusinessException(string.Format(C.R("{0}[{1}]设备总重量必须大于{2}kg"), C.R("SHIPPING_ORDER_ID"), orderRelatedData.OrderId, C.R("CUSTOMER_ID"), equipmentWeight));
            }
        }

        private decimal GetEquimentWeight() {
            // Value is read without a check; it relies on CheckEquimentWeight having passed for
            // the same first record.
            return orderRelatedData.GetEquipmentDetails().First().TOTAL_GROSS_WEIGHT.Value;
        }

        public List<ShippingPickDetailQueryDTO> GetProcessData() {
            var invs = SearchInvs();
            // oldInvs keeps the searched list, because invs is then reassigned to the allocated
            // rows.
            var oldInvs = invs;

            PrepareData(invs);
            invs = AllocateInvs(invs);
            // This local shadows the field; it holds the distinct allocated locations, which
            // CalcHoldLocIds then narrows and stores.
            var needHoldLocIds = invs.Select(n => n.LOC).Distinct().ToList();

            CalcHoldLocIds(needHoldLocIds, oldInvs);
            return GenerateShippingPickDetails(invs);
        }

        List<vinventory> SearchInvs() {
            // Init with the order's owner comes first; the conditions set after it narrow that
            // search.
            invProvide.Init(orderRelatedData.GetOrder().OWNER_ID);
            invProvide.SetAllSku();
            invProvide.SetCondition(BuildLocCondition());
            invProvide.SetLotCondition(BuildLotCondition());
            invProvide.SetOtherCondition(BuildSkuRuleCondition(), false);

            // No rotation rule id is given; the receipt-date sort from BuildSort is passed
            // instead.
            invProvide.SetRotationRuleId(null, BuildSort());
            return invProvide.GetInvs(null);
        }

        private void PrepareData(List<vinventory> invs) {
            PrepareSkuAndPack(invs);
            PrepareLocation(invs);
        }

        private List<vinventory> AllocateInvs(List<vinventory> invs) {
            // The completion rule is initialised first because its Init resets
            // surplusEquipmentWeight to the full equipment weight, so each run starts from an
            // empty equipment.
            lpnComplete.Init(this, allocateLpnFilter);
            allocateLpnFilter.Init(this);
            allocateLpnSort.Init(allocationLpnInvProcessor);
            // The processor must hold the rows before it sorts and allocates them.
            allocationLpnInvProcessor.Init(invs);
            allocationLpnInvProcessor.Sort(allocateLpnSort);

            // Only each result's inventory row is kept; GenerateShippingPickDetails then uses that
            // row's whole available quantity.
            return allocationLpnInvProcessor.Allocate(lpnComplete, allocateLpnFilter).Select(n => n.Inv).ToList();
        }

        private Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel BuildSkuRuleCondition() {
            var query = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();
            // StdIn limits SKU_GROUP1 of the SKU rule to the five values A to E; SKUs in any other
            // group are left out.
            query.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Prefix = "SKU_RULE", Field = "SKU_GROUP1", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.StdIn, Value = new string[] { "A", "B", "C", "D", "E", } });
            return query;
        }

        private Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel BuildLocCondition() {
            // Three OrGroup keys: CSSHJ locations whose LOCATION_UDF1 is "可出库", locations of any
            // other category, and a third item on LOC_CATEGORY_SC with no value set.
            return new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel() {
                Items ={
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(){OrGroup= "CSSHJ,1", Field="LOC_CATEGORY_SC", Value= "CSSHJ" },
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(){OrGroup= "CSSHJ,1", Field="LOCATION_UDF1", Value= "可出库" },
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(){OrGroup= "CSSHJ,2", Field="LOC_CATEGORY_SC", Method=Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.NotEqual, Value= "CSSHJ" },
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(){OrGroup= "CSSHJ,3", Field="LOC_CATEGORY_SC", },
                }
            };
        }

        private Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel BuildLotCondition() {
            return new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel() {
                Items ={
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem(){ Field="LOT_ATTR13", Value= orderRelatedData.GetParter().CUSTOMER_ID },
                },
            };
        }
        private List<Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo> BuildSort() {
            return new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo>() {
                new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo()
                {
                    // Sorting on the lot's receipt date makes allocation meet stock in receipt
                    // order.
                    SortField = "LOT_ATTRIBUTE.RECEIPT_DATE",
                },
            };
        }

        /// <summary>
        /// 设置 UDF35
        /// </summary>
        public UDFSettingDTO BuildUdf() {
            // This local shadows the constant: it is the full equipment weight shown in the
            // message.
            var equipmentWeight = GetEquimentWeight();
            // Passing zero asks whether the remaining load lies between 0 and 1000 kg: 5000 kg
            // equipment with 4200 kg allocated leaves 800, so the success text is chosen; a
            // surplus of 1500, or -100 after overloading, chooses the failure text.
            var appendMsg = IsAllocateMatchEquipmentWeight(decimal.Zero) ? "成功，设备载重{0}kg，剩余载重{1}kg<1t" : "失败，设备载重{0}kg，剩余载重{1}kg>1t";

            return new UDFSettingDTO {
                UDF35 = string.Format(appendMsg, equipmentWeight.ToDigitNumNew(2), surplusEquipmentWeight.ToDigitNumNew(2)),
            };
        }

        /// <summary>
        /// 是否超重
        /// </summary>
        public bool IsOverWeight(List<vinventory> invs) {
            // Compares the stock's weight with the current remaining load, so the answer changes
            // as AddResult lowers that load.
            return IsOverWeight(GetSkuWeight(invs));
        }

        private bool IsOverWeight(decimal lpnWeight) {
            // An equal weight is not over: 3000 kg against a 3000 kg surplus passes.
            return lpnWeight > surplusEquipmentWeight;
        }

        private bool IsAllocateMatchEquipmentWeight(decimal lpnWeight) {
            // A match means the LPN fits and leaves at most 1000 kg: a 3000 kg surplus with a 2000
            // kg LPN leaves 1000, which matches, while a 1500 kg LPN leaves 1500, which does not.
            return !IsOverWeight(lpnWeight) && surplusEquipmentWeight - lpnWeight <= equipmentWeight;
        }

        private decimal GetSkuWeight(List<AllocateLpnInvResult> result) {
            var inv = result.First().Inv;
            // The first result's SKU weighs the whole list, and a missing GROSS_WGT counts as 0;
            // e.g. 2.5 kg times quantities 4 and 6 gives 25 kg. An empty list throws from First().
            return ownerInfo.GetSku(inv.SKU_OWNER_ID ?? inv.OWNER_ID, inv.SKU_ID).GROSS_WGT.GetValueOrDefault() * result.Sum(n => n.Qty);
        }
        private decimal GetSkuWeight(List<vinventory> invs) {
            var inv = invs.First();
            // Same rule applied to available quantities; a null total counts as 0.
            return ownerInfo.GetSku(inv.SKU_OWNER_ID ?? inv.OWNER_ID, inv.SKU_ID).GROSS_WGT.GetValueOrDefault() * invs.Sum(n => n.AVAILABLE_QTY).GetValueOrDefault();
        }

        #region sub class
        /// <summary>
        /// Completion rule given to the LPN processor; it holds this instance so it can read and
        /// lower the remaining weight and record locations.
        /// </summary>
        private class AllocateLpnComplete : IAllocateLpnComplete {
            AllocateLpnInv.AllocateLpnFilter allocateLpnFilter;
            GenerateShippingAllocateDetailAndPreProcess generateProcessor;
            public void Init(GenerateShippingAllocateDetailAndPreProcess generateProcessor, AllocateLpnInv.AllocateLpnFilter allocateLpnFilter) {
                this.generateProcessor = generateProcessor;
                this.allocateLpnFilter = allocateLpnFilter;
                generateProcessor.surplusEquipmentWeight = generateProcessor.GetEquimentWeight();
            }

            public bool IsComplete(string loc, string lpnId, List<AllocateLpnInvResult> result) {
                // More than 200 distinct recorded locations ends allocation regardless of weight.
                if (CheckLocMax(generateProcessor.InvLocs.Count)) {
                    return true;
                }
                // Otherwise allocation is complete once this LPN fits and brings the load to
                // within 1000 kg of full.
                var lpnWeight = generateProcessor.GetSkuWeight(result);
                return generateProcessor.IsAllocateMatchEquipmentWeight(lpnWeight);
            }

            bool CheckLocMax(int locCount) {
                return locCount > 200;
            }

            public void AddResult(string loc, string lpnId, List<AllocateLpnInvResult> result) {
                // Lowers the remaining load by this LPN's weight; nothing here stops it going
                // below zero, which BuildUdf then reports with the failure text.
                generateProcessor.surplusEquipmentWeight -= generateProcessor.GetSkuWeight(result);
                // Each location is recorded once, so the 200 cap counts distinct locations.
                if (!generateProcessor.InvLocs.Contains(loc)) {
                    generateProcessor.InvLocs.Add(loc);
                }
                allocateLpnFilter.AddLpnInv(result.First().Inv);
            }
        }
        #endregion
    }

}

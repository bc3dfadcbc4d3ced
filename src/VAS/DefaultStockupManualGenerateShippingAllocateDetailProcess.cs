/*
 * Spreads a confirmed stock-up quantity over an order's open stock-up lines for one SKU, then
 * draws matching inventory to cover each line and turns the result into shipping pick details. The
 * call order is Init, then GetProcessData, then ToSPD. Init stores the order, SKU, quantity, lot
 * and inventory key. GetProcessData sets the owner and builds the per-line quantities. ToSPD
 * consumes those quantities against inventory and hands each line's share to the subclass's
 * Builder. The owner only exists once GetProcessData has read the first stock-up line, and the
 * tracked lot fields depend on it.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.VAS
{
    public abstract partial class DefaultStockupManualGenerateShippingAllocateDetailProcess : IShippingAllocateDetailGenerateStockupConfirmProcess
    {
        private readonly IWmsWorkContext wmsWorkContext;
        private readonly CacheOwnerInfo cacheOwnerInfo;
        private LotAttributeDTO skuLot;
        private CacheRuleInfo ruleInfo;
        private InvKey invKey;
        /// <summary>
        /// Stock-up line to the quantity taken from it; null until GetProcessData has run.
        /// </summary>
        private Dictionary<production_stockup_detail, decimal> processData;
        private decimal stockupConfirmQty;
        /// <summary>
        /// Lazily filled cache of tracked field ids; stays null until TrackFields is first read.
        /// </summary>
        private List<string> trackFields = null;

        private string orderId;
        private string skuId;
        private string ownerId;
        /// <summary>
        /// Production type code used to select which stock-up lines belong to this process.
        /// </summary>
        protected abstract ProductionType Type { get; }

        public DefaultStockupManualGenerateShippingAllocateDetailProcess(CacheRuleInfo cacheRuleInfo, CacheOwnerInfo cacheOwnerInfo,
            IWmsWorkContext wmsWorkContext)
        {
            this.ruleInfo = cacheRuleInfo;
            this.cacheOwnerInfo = cacheOwnerInfo;
            this.wmsWorkContext = wmsWorkContext;
        }

        protected Dictionary<production_stockup_detail, decimal> ProcessData => processData;

        /// <summary>
        /// Turns the inventory rows and quantities drawn for one stock-up line into pick details.
        /// </summary>
        protected abstract List<ShippingPickDetailQueryDTO> Builder(Dictionary<vinventory, decimal> vins, PackDetailKey packDetail, production_stockup_detail stock);

        /// <summary>
        /// Field ids of the owner's stock-up rule marked for tracking, computed once and cached, so
        /// ownerId must already be set on first read.
        /// </summary>
        protected virtual List<string> TrackFields
        {
            get
            {
                if (trackFields == null)
                {
                    var details = ruleInfo.GetStockupRuleDetails(cacheOwnerInfo.GetOwner(ownerId, false)?.STOCKUP_RULE_ID);
                    trackFields = details.Where(n => n.IS_STOCKUP_TRACKING == "Y").Select(n => n.FIELD_ID).ToList();
                }
                return trackFields;
            }
        }

        public void Init(string orderId, string skuId, decimal stockupConfirmQty, LotAttributeDTO skuLot, InvKey invKey)
        {
            this.orderId = orderId;
            this.skuId = skuId;
            this.stockupConfirmQty = stockupConfirmQty;
            this.skuLot = skuLot;
            this.invKey = invKey;
        }

        /// <summary>
        /// Returns an empty map when no open lines exist. Otherwise it allocates the confirmed
        /// quantity greedily in query order. Example: confirming 10 against lines with 6 and 8 open
        /// gives 6 and 4, and the loop stops there.
        /// </summary>
        public Dictionary<production_stockup_detail, decimal> GetProcessData()
        {
            var stockupDetails = GetStockupDetail();

            if (StringHelper.IsEmpty(stockupDetails))
            {
                return new Dictionary<production_stockup_detail, decimal>();
            }
            var firstDetail = stockupDetails.FirstOrDefault();
            // Must run before Filter, which reads TrackFields and so needs the owner; the SKU
            // owner wins over the order owner when present.
            ownerId = string.IsNullOrEmpty(firstDetail.SKU_OWNER_ID) ? firstDetail.OWNER_ID : firstDetail.SKU_OWNER_ID;
            stockupDetails = Filter(stockupDetails);

            // Throws a BusinessException before any allocation when the open quantity of the
            // filtered lines is below the confirmed quantity.
            CheckStockupQtyEnough(stockupDetails);

            processData = new Dictionary<production_stockup_detail, decimal>();

            var remainderConfirmQty = stockupConfirmQty;

            foreach (var stockDetail in stockupDetails)
            {
                // Open quantity of the line is stock-up minus picked; the line takes the smaller
                // of that and what is still unassigned.
                var stockedQty = System.Math.Min(stockDetail.STOCKUP_QTY - stockDetail.PICKED_QTY, remainderConfirmQty);
                processData.Add(stockDetail, stockedQty);
                remainderConfirmQty -= stockedQty;

                // Later lines are left out of the map once the full quantity is placed.
                if (remainderConfirmQty == 0)
                {
                    break;
                }
            }
            return processData;
        }

        /// <summary>
        /// The order's stock-up lines of this production type and SKU that still have quantity
        /// to pick.
        /// </summary>
        private List<production_stockup_detail> GetStockupDetail()
        {
            var type = Type.Code();
            return wmsWorkContext.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>().GetByQuery<production_stockup_detail>(n =>
                n.PRODUCTION_ORDER_ID == orderId && n.PRODUCTION_TYPE == type && n.SKU_ID == skuId && n.STOCKUP_QTY > n.PICKED_QTY);
        }

        /// <summary>
        /// Stock of the owner that matches the confirmed inventory key and the tracked lot fields.
        /// </summary>
        private IAllocationInvProvide GetAllocationInvProvide(List<string> skus)
        {
            var provide = wmsWorkContext.Resolve<IAllocationInvProvide>();
            provide.Init(ownerId);
            provide.SetCondition(invKey);
            // Restricts stock to the lot values of the tracked fields only.
            provide.SetCondition(skuLot, TrackFields.ToArray(), null);
            return provide;
        }

        private void CheckStockupQtyEnough(List<production_stockup_detail> details)
        {
            var needStockupQty = details.Sum(s => s.STOCKUP_QTY - s.PICKED_QTY);
            if (needStockupQty < stockupConfirmQty)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("可备货量[{0}]不满足备货量[{1}]"), needStockupQty, stockupConfirmQty));
            }
        }

        /// <summary>
        /// Needs GetProcessData to have filled ProcessData. Inventory is fetched once per SKU group
        /// and consumed in order across that group's lines.
        /// </summary>
        public List<ShippingPickDetailQueryDTO> ToSPD()
        {
            var skus = ProcessData.Select(s => s.Key.SKU_ID).Distinct().ToList();
            var allocationInvProvider = GetAllocationInvProvide(skus);
            var result = new List<ShippingPickDetailQueryDTO>();
            // One-element list reused to request inventory for a single SKU per group.
            var stSkus = new List<string> { string.Empty };
            foreach (var item in ProcessData.GroupBy(g => g.Key.SKU_ID))
            {
                stSkus[0] = item.Key;
                var invs = allocationInvProvider.GetInvs(stSkus);
                CheckInvQtyEnough(invs, item.Key);

                // Index of the inventory row currently being drawn from, shared by all lines of
                // the SKU so each line continues where the previous stopped.
                var count = 0;

                foreach (var kv in item)
                {
                    var assignedQty = kv.Value;
                    var packDetail = new PackDetailKey();
                    packDetail.Extend(item);

                    var tmp = new Dictionary<vinventory, decimal>();
                    do
                    {
                        var vin = invs[count];
                        // Example: a line needing 5 against rows with 3 and 4 available takes 3
                        // and then 2. The second row keeps 2 for the next line.
                        var useableQty = System.Math.Min(assignedQty, vin.AVAILABLE_QTY ?? 0);
                        assignedQty -= useableQty;
                        // Decrements the row's available quantity in memory so later lines see
                        // what is left.
                        vin.AVAILABLE_QTY -= useableQty;
                        tmp.Add(vin, useableQty);
                        // Moves to the next row only when this one is used up.
                        if ((vin.AVAILABLE_QTY ?? 0) <= 0)
                        {
                            count++;
                        }
                    } while (assignedQty > 0);

                    var spds = Builder(tmp, packDetail, kv.Key);
                    result.AddRange(spds);
                }
            }
            return result;
        }

        /// <summary>
        /// Compares the SKU's summed available stock, with null treated as 0, against the confirmed
        /// quantity and throws a BusinessException when it is short.
        /// </summary>
        private void CheckInvQtyEnough(List<vinventory> invs, string skuId)
        {
            var availableQty = invs.Sum(x => x.AVAILABLE_QTY) ?? 0;
            if (availableQty < stockupConfirmQty)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]可用库存[{2}]不满足备货量[{3}]"),
                    C.R("SKU_ID"), skuId, availableQty, stockupConfirmQty));
            }
        }

        /// <summary>
        /// Keeps only stock-up lines whose tracked fields match both the confirmed lot and the
        /// inventory key.
        /// </summary>
        private List<production_stockup_detail> Filter(List<production_stockup_detail> stockups)
        {
            var dynamicWhere = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();
            // Conditions are added only when the owner's rule tracks at least one field.
            if (TrackFields.Count > 0)
            {
                dynamicWhere.Items.AddRange(CommonMethod.BuildConditionItems(skuLot, null, true, TrackFields.ToArray()).Items);
                dynamicWhere.Items.AddRange(CommonMethod.BuildConditionItems(invKey, null, true, TrackFields.ToArray()).Items);
            }
            return stockups.AsQueryable().Where(dynamicWhere).ToList();
        }
    }
}

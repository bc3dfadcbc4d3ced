/*
 * Allocates the whole available stock of one LPN (license plate) to a line of a shipping order.
 * Init registers the order with the shared cache and loads three things: one available inventory
 * row for the LPN, the order line to fill, and the order's current pick list rows. Call Init
 * before GetProcessData. GetProcessData validates this state and queries the LPN's stock that
 * matches the line's SKU, lot attributes and vendor. It checks a LOT_ATTR12 total, raises the line
 * and order quantities when the stock exceeds what is still waiting, and passes everything to
 * AllocationProcessor. Those quantity changes are made on objects returned by the cache.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using System;
using System.Collections.Generic;
using System.Linq;
using WmsAutoMapper;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.Dorletix
{

    public class PickByLpnShippingAllocateDetailProcess : Common.ShippingWaveStockupModeStrategy.Store.IGenerateShippingAllocateDetailProcess, ICommandProcessor
    {
        /// <summary>
        /// 出库订单相关数据集
        /// </summary>
        private CacheShippingOrderRelatedData relatedData;

        /// <summary>
        /// 仓储
        /// </summary>
        private CrudRepositoryBase repo;

        /// <summary>
        /// 工作上下文
        /// </summary>
        private IWmsWorkContext unity;

        private string lpnId;

        private string shippingOrderId;

        /// <summary>
        /// One available inventory row of the LPN, loaded in Init; its SKU is taken as the LPN's
        /// SKU.
        /// </summary>
        private vinventory lpnInv;

        /// <summary>
        /// Order line to allocate against; see Deatil for how it is chosen.
        /// </summary>
        private shipping_order_detail detail;

        private List<v_shipping_pick_list> pickDetails;

        private AllocationProcessor allocationProc;

        public PickByLpnShippingAllocateDetailProcess(CacheShippingOrderRelatedData shippingRelatedData, CrudRepositoryBase repo, IWmsWorkContext unity)
        {
            this.repo = repo;
            this.unity = unity;
            this.relatedData = shippingRelatedData;
            allocationProc = unity.Resolve<AllocationProcessor>();
        }

        public void Init(string shippingOrderId, string lpnId)
        {
            // Runs before SetRelatedData, whose Deatil step reads this order's lines through
            // relatedData.
            relatedData.Register(shippingOrderId);
            this.lpnId = lpnId;
            this.shippingOrderId = shippingOrderId;
            SetRelatedData();
        }

        private void SetRelatedData()
        {
            LpnInv();
            Deatil();
            // Snapshot taken at Init time; CheckLot12 later sums these rows, so picks made after
            // Init are not counted.
            ShippingPickDetails();
        }

        public virtual void Exceute()
        {
        }

        public List<ShippingPickDetailQueryDTO> GetProcessData()
        {
            // Runs first because the later steps read lpnInv and detail without null checks.
            Validation();
            var invs = GetVinventories();//找出可用库存
            CheckVinventories(invs);
            CheckLot12(invs);
            UpdateOrderQty(invs);
            // The full available quantity of the matching rows is allocated, not only the line's
            // waiting quantity; UpdateOrderQty has already raised the line when that quantity was
            // larger.
            var toPickedQty = Convert.ToDecimal(invs.Sum(a => a.AVAILABLE_QTY));
            return allocationProc.GenerateShippingPickDetails(new List<shipping_order_detail>() { detail }, invs, toPickedQty);
        }

        /// <summary>
        /// 更新出库订单总量
        /// </summary>
        /// <param name="invs"></param>
        private void UpdateOrderQty(List<vinventory> invs)
        {
            // Example: available 10, ORDER_QTY 8, allocated 2, picked 1, shipped 0 gives a waiting
            // quantity of 5 and an increase of 5. ORDER_QTY becomes 13 and TOTAL_ORDER_QTY rises
            // by 5. With available 3 the difference is -2 and nothing changes.
            var invCount = invs.Sum(a => a.AVAILABLE_QTY) ?? 0;//可用量
            var shipPickedQty = GetWaitPickAqty() ?? 0;
            var newOrderQty = invCount- shipPickedQty;
            var order = relatedData.GetOrder();
            if (newOrderQty> 0)
            {
                detail.ORDER_QTY = detail.ORDER_QTY + newOrderQty;
                order.TOTAL_ORDER_QTY = (order.TOTAL_ORDER_QTY ?? 0) + newOrderQty;
            }
        }

        private void Validation()
        {
            CheckLpnInv();
            CheckLpnSku();
            CheckDeatil();
            CheckHasPickQty();
        }

        private decimal? GetWaitPickAqty()
        {
            // If any of the four quantities is null, the result is null; callers treat that as 0
            // or, in CheckHasPickQty, as not failing.
            return detail.ORDER_QTY - detail.ALLOCATED_QTY - detail.PICKED_QTY - detail.SHIPPED_QTY;
        }

        /// <summary>
        /// 按批属性获取可用库存
        /// </summary>
        /// <returns></returns>
        private List<vinventory> GetVinventories()
        {
            var lotEditDto = relatedData.GetDetailLot(detail.LINE_ID);
            // The line's lot attributes become dynamic query conditions, so only stock with
            // matching lot values is returned.
            var lotEditQuery = lotEditDto.Map<shipping_detail_lot, LotAttributeEditDTO>();
            QueryModel queryModel = CommonMethod.BuildConditionItems(lotEditQuery);
            // The vendor condition is added only when the line names a vendor; otherwise stock of
            // any vendor qualifies.
            if (!string.IsNullOrEmpty(detail.VENDOR_ID))//客户自有库存
                queryModel.Items.Add(new ConditionItem() { Field = nameof(vinventory.VENDOR_ID), Method = QueryMethod.EQ, Value = detail.VENDOR_ID });

            return repo.GetQueryableByQuery<vinventory>(n => n.LPN_ID == lpnId && n.SKU_ID == detail.SKU_ID && n.AVAILABLE_QTY > 0, true).Where(queryModel, "").ToList();
        }

        public string SkuId()
        {
            return lpnInv?.SKU_ID;
        }

        private void LpnInv()
        {
            lpnInv = repo.Get<vinventory>(n => n.LPN_ID == lpnId && n.AVAILABLE_QTY > 0);

        }

        private void Deatil()
        {
            // Prefers a line whose LPN_ID equals this LPN and otherwise falls back to the order's
            // first line; detail is null only when the order has no lines.
            detail = relatedData.GetDetails().Where(a => a.LPN_ID == lpnId).FirstOrDefault() == null ? relatedData.GetDetails().FirstOrDefault() : relatedData.GetDetails().Where(a => a.LPN_ID == lpnId).FirstOrDefault();
        }

        public void ShippingPickDetails()
        {
            pickDetails = repo.GetByQuery<Model.Models.v_shipping_pick_list>(n=>n.SHIPPING_ORDER_ID == shippingOrderId);
        }

        private sku_alias GetSkuAlias()
        {
            return repo.Get<sku_alias>(d => d.SKU_ID == lpnInv.SKU_ID);
        }

        public void CheckLpnInv()
        {
            if (lpnInv == null)
                throw new BusinessException("包" + lpnId + ",未找到可用库存信息");
        }

        public void CheckLpnSku()
        {
            // Runs after CheckLpnInv, so lpnInv is present here and only a missing SKU triggers
            // this error.
            if (lpnInv?.SKU_ID == null)
                throw new BusinessException("包" + lpnId + ",未找到库存货品信息");
        }

        public void CheckDeatil()
        {
            if (detail == null)
                throw new BusinessException("未找到出库明细信息");
            // A SKU mismatch raises a plain Exception whose message shows the SKU's VENDOR_ALIAS1
            // rather than the SKU id.
            if (lpnInv.SKU_ID != detail.SKU_ID)
                throw new Exception(string.Format("包{0}拣货货品{1}与出库单{2}明细{3}不一致", lpnId, GetSkuAlias()?.VENDOR_ALIAS1, detail.SHIPPING_ORDER_ID, detail.LINE_ID));
        }

        private void CheckHasPickQty()
        {
            var qty = GetWaitPickAqty();
 
            // A null waiting quantity compares as false here, so it passes this check.
            if (qty <= 0)
                throw new Exception(string.Format("出库订单行{0}待拣货量为0", detail.LINE_ID));
        }

        /// <summary>
        /// 检查SKU是否有可用库存
        /// </summary>
        /// <param name="invs"></param>
        private void CheckVinventories(List<vinventory> invs)
        {
            if (invs.Count == 0)
                throw new Exception(string.Format("包{0}{1}出库订单{2}行{3}的库存未查到", lpnId, GetSkuAlias()?.VENDOR_ALIAS1, detail.SHIPPING_ORDER_ID, detail.LINE_ID));
        }

        /// <summary>
        /// 检查Lot12
        /// </summary>
        /// <param name="invs"></param>
        private void CheckLot12(List<vinventory> invs)
        {
            // The setting is a comma-separated list of order type codes; orders of a listed type
            // skip the LOT_ATTR12 limit.
            var orderType = CacheSysSetting.GetSettingValue(unity, "SYS-dorletix-10002");
            if (!string.IsNullOrEmpty(orderType))
            {
                var sets = orderType.Split(',');//是否为重打标出库单  
                if (sets.Contains(relatedData.GetOrder().ORDER_TYPE_SC))
                    return;
            }

            // LOT_ATTR12 is parsed as a decimal and blanks count as 0. The sum covers this line's
            // existing pick rows and then the candidate stock rows.
            var pickQty = pickDetails.FindAll(d => d.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && d.ORDER_LINE_ID == detail.LINE_ID).Sum(d => string.IsNullOrEmpty(d.LOT_ATTR12) ? 0 : Convert.ToDecimal(d.LOT_ATTR12));//已拣货量
            var toPickQty = invs.Sum(d => string.IsNullOrEmpty(d.LOT_ATTR12) ? 0 : Convert.ToDecimal(d.LOT_ATTR12));//待拣货量
            var qty = pickQty + toPickQty;
            // The limit is ORIGINAL_QTY, not ORDER_QTY, so the later increase in UpdateOrderQty
            // does not widen it. Example: 4 on picks plus 3 in stock against an original quantity
            // of 6 throws.
            if (qty > detail.ORIGINAL_QTY)
            {
                throw new Exception(string.Format("订单行{0}拣货量大于订单原始订单量", detail.LINE_ID));
            }
        }
    }
}

/*
 * Builds pick details for one licence plate (LPN) against one shipping order line. Init registers
 * the order with the shared cache and loads the LPN inventory, the matching order line and the
 * order's existing pick rows into fields. GetProcessData then validates those fields and checks
 * the LPN's inventory rows. It can raise the line and order quantities to cover the LPN's
 * available stock, then passes the single line and the inventory to the allocation processor. Init
 * must run before GetProcessData, because every check reads the fields Init fills.
 */
using LinqKit;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.Util.ObjectCopy;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using static Dapper.SqlMapper;

namespace SCM.WMS7.Service.CustomsDeclaration.Dorletix
{
    /// <summary>
    /// LPN分配拣货明细创建
    /// </summary>
    public partial class PickByLpnShippingAllocateDetailProcess : IGenerateShippingAllocateDetailProcess, ICommandProcessor
    {
        CacheShippingOrderRelatedData relatedData;
        CrudRepositoryBase repo;
        IWmsWorkContext unity;

        string lpnId;
        string shippingOrderId;
        vinventory lpnInv = null;
        shipping_order_detail detail = null;
        List<v_shipping_pick_list> pickDetails = null;

        AllocationProcessor allocationProc;

        public void Init(string shippingOrderId, string lpnId)
        {
            // The order must be registered first, because SetRelatedData reads order lines through
            // relatedData.GetDetails.
            relatedData.Register(shippingOrderId);
            this.lpnId = lpnId;
            this.shippingOrderId = shippingOrderId;
            SetRelatedData();
        }

        private void SetRelatedData()
        {
            LpnInv();
            Deatil();
            ShippingPickDetails();
        }

        public virtual void Exceute()
        {

        }

        /// <summary>
        /// Steps run in a fixed order: validation guarantees that lpnInv and detail are non-null,
        /// and the inventory checks run before UpdateOrderQty changes any quantity.
        /// </summary>
        public List<ShippingPickDetailQueryDTO> GetProcessData()
        {
            Validation();
            var invs = GetVinventories();
            CheckVinventories(invs);
            CheckLot12(invs);
            UpdateOrderQty(invs);
          

            decimal totalAvailableQty = Convert.ToDecimal(invs.Sum(a => a.AVAILABLE_QTY));

            return allocationProc.GenerateShippingPickDetails(new List<shipping_order_detail> { detail }, invs, totalAvailableQty, false);
          
        }

        /// <summary>
        /// Raises the line's ORDER_QTY and the order's TOTAL_ORDER_QTY by whatever the LPN's
        /// available stock exceeds the quantity still waiting to be picked. For example, with stock
        /// 10 and a line of order 8, allocated 2, picked 0 and shipped 0, 6 is waiting, so both
        /// quantities grow by 4. If the stock is at or below the waiting quantity, nothing changes.
        /// A null waiting quantity counts as 0.
        /// </summary>
        private void UpdateOrderQty(List<vinventory> invs)
        {
            decimal invQty = Convert.ToDecimal(invs.Sum(a => a.AVAILABLE_QTY));
            decimal orderQty = invQty - GetWaitPickAqty().GetValueOrDefault();

            var order = relatedData.GetOrder();
            if (orderQty > 0)
            {
                decimal total = 0;
                detail.ORDER_QTY = detail.ORDER_QTY + orderQty;
                total = order.TOTAL_ORDER_QTY.GetValueOrDefault() + orderQty;
                order.TOTAL_ORDER_QTY = total; 
                
            }
            
        }

        /// <summary>
        /// The order matters: CheckLpnInv must pass before CheckLpnSku and CheckDeatil read
        /// lpnInv.SKU_ID, and CheckDeatil must pass before CheckHasPickQty reads detail.
        /// </summary>
        private void Validation()
        {
            CheckLpnInv();
            CheckLpnSku();
            CheckDeatil();
            CheckHasPickQty();
        }

        /// <summary>
        /// The waiting quantity is the order quantity minus allocated, picked and shipped. Nullable
        /// arithmetic makes the result null if any of these is null.
        /// </summary>
        private decimal? GetWaitPickAqty()
        {
            return (detail.ORDER_QTY - detail.ALLOCATED_QTY) - detail.PICKED_QTY - detail.SHIPPED_QTY;
        }

        public string SkuId()
        {
            return lpnInv?.SKU_ID;
        }

        private void Deatil()
        {
            // Prefers the line whose LPN_ID equals this LPN, otherwise falls back to the order's
            // first line. It stays null only when the order has no lines.
            detail = relatedData.GetDetails().Where(a => a.LPN_ID == lpnId).FirstOrDefault() ?? relatedData.GetDetails().FirstOrDefault();
        }

        public void ShippingPickDetails()
        {
            // Loads every pick row of the whole order. CheckLot12 later filters these rows down to
            // the current line.
            pickDetails = repo.GetByQuery<v_shipping_pick_list>(n => n.SHIPPING_ORDER_ID == shippingOrderId);
        }

        private sku_alias GetSkuAlias()
        {
            return repo.Get<sku_alias>(d => d.SKU_ID == lpnInv.SKU_ID);
        }

        public void CheckLpnInv()
        {
            if (lpnInv == null)
            {
                throw new BusinessException("包" + lpnId + ",未找到可用库存信息");
            }
        }

        public void CheckLpnSku()
        {
            if (lpnInv?.SKU_ID == null)
            {
                throw new BusinessException("包" + lpnId + ",未找到库存货品信息");
            }
        }

        public void CheckDeatil()
        {
            if (detail == null)
            {
                throw new BusinessException("未找到出库明细信息");
            }
            else if (lpnInv.SKU_ID != detail.SKU_ID)
            {
                throw new Exception($"包{lpnId}拣货货品{GetSkuAlias()?.VENDOR_ALIAS1}与出库单{detail.SHIPPING_ORDER_ID}明细{detail.LINE_ID}不一致");
            }
            
        }

        private void CheckHasPickQty()
        {
            // A null waiting quantity compares as false here, so it does not throw.
            if (GetWaitPickAqty() <= 0)
            {
                throw new Exception($"出库订单行{detail.LINE_ID}待拣货量为0");
            }
        }

        private void CheckVinventories(List<vinventory> invs)
        {
            if (invs.Count == 0)
            {
                throw new Exception($"包{lpnId}{GetSkuAlias()?.VENDOR_ALIAS1}出库订单{detail.SHIPPING_ORDER_ID}行{detail.LINE_ID}的库存未查到");
            }
        }

        /// <summary>
        /// Order types listed in the comma-separated system setting skip the check. Otherwise,
        /// LOT_ATTR12 values are parsed as decimal quantities, with empty values counting 0, and
        /// summed over the line's existing pick rows plus this LPN's inventory. The total may not
        /// exceed ORIGINAL_QTY: for example, 3 picked and 4 in inventory against an original 6
        /// gives 7 and throws. A non-numeric value makes Convert.ToDecimal throw a FormatException.
        /// </summary>
        private void CheckLot12(List<vinventory> invs)
        {
            var orderTypes = Common.Cache.CacheSysSetting.GetSettingValue(unity, "SYS-dorletix-10002");
            if (!string.IsNullOrEmpty(orderTypes) && orderTypes.Split(',').Contains(relatedData.GetOrder().ORDER_TYPE_SC))
            {
                return;
            }

            decimal hasPickQty = pickDetails.FindAll(d => d.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && d.ORDER_LINE_ID == detail.LINE_ID).Sum(d => string.IsNullOrEmpty(d.LOT_ATTR12) ? 0 : Convert.ToDecimal(d.LOT_ATTR12));

            decimal invAttr12 = invs.Sum(d => string.IsNullOrEmpty(d.LOT_ATTR12) ? 0 : Convert.ToDecimal(d.LOT_ATTR12));

            decimal total = hasPickQty + invAttr12;

            if (total > detail.ORIGINAL_QTY)
            {
                throw new Exception($"订单行{ detail.LINE_ID}拣货量大于订单原始订单量");
            }
        }
    }
}

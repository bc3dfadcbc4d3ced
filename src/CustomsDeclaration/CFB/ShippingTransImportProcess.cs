using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Import.CFB;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.CustomsDeclaration.CFB
{
    /// <summary>
    /// 导入出库订单运输单
    /// </summary>
    public partial class ShippingTransImportProcess
    {
        private CrudRepositoryBase repo;

        private IWmsWorkContext unity;

        private List<ShippingTransImportDTO> importOrderData;

        private UnitOfWork<scmwmsContext> unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ShippingTransImportProcess(CrudRepositoryBase repo, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitofWork)
        {
            this.repo = repo;
            this.unity = unity;
            this.unitofWork = unitofWork;
        }

        public void Init(List<ShippingTransImportDTO> importOrderData)
        {
            this.importOrderData = importOrderData;
        }

#if CANNOT_COMPILE // never called (the class is used nowhere); FilterCurrentWhData and SaveData are written nowhere in the tree
        public List<SyncResult> Exceute()
        {
            // Only rows for the current warehouse are processed; the other rows are passed over.
            List<ShippingTransImportDTO> currentData = FilterCurrentWhData(importOrderData);

            List<string> ids = currentData.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // Orders and their transport rows are loaded in one query each for all ids, not once
            // per row.
            List<shipping_order> orders = repo.GetByQuery<shipping_order>(n => ids.Contains(n.SHIPPING_ORDER_ID), true);
            List<shipping_transport> orderTrans = repo.GetByQuery<shipping_transport>(n => ids.Contains(n.SHIPPING_ORDER_ID), true);

            return SaveData(currentData, orders, orderTrans);
        }
#endif

        private void ChangeOrder(ShippingTransImportDTO importOrder, shipping_transport orderTran)
        {
            // Only the route is changed; other transport fields stay as stored.
            orderTran.ROUTE = importOrder.ROUTE;
            repo.Update(orderTran);
        }

        private void CheckRequired(ShippingTransImportDTO importOrder)
        {
            if (string.IsNullOrEmpty(importOrder.SHIPPING_ORDER_ID))
            {
                throw new BusinessException("出库订单号不能为空");
            }

            if (string.IsNullOrEmpty(importOrder.OWNER_ID))
            {
                throw new BusinessException("货主不能为空");
            }

            if (string.IsNullOrEmpty(importOrder.ROUTE))
            {
                throw new BusinessException("路线不能为空");
            }
        }

        private void CheckOrderExist(shipping_order order)
        {
            if (order == null)
            {
                throw new BusinessException("出库订单不存在");
            }
        }

        private void CheckOrderStatus(shipping_order order)
        {
            // Shipped and closed orders are blocked; every other status may have its route
            // changed.
            var errorStatusList = new List<Int32>() { (Int32)ShippingOrderStatusEnum.发货, (Int32)ShippingOrderStatusEnum.关闭 };
            if (errorStatusList.Contains(order.ORDER_STATUS_SC))
            {
                throw new BusinessException("出库订单状态不能是发货或关闭");
            }
        }
    }
}

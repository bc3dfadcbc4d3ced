/*
 * Imports sales shipping orders by the same steps as the production receipt import. Stored orders
 * for the incoming external order IDs are loaded into _orderInfo, and an external ID with any
 * order past New is rejected. The remaining stored orders are batch-deleted, and each group of
 * rows in _processDataDic is rebuilt as one order of type Sales with numbered detail lines. Unlike
 * the receipt import, it joins no header remarks, its key fields add EXTERNAL_ORDER_ID2 and
 * REQUEST_SHIP_DATE, and it deletes with null options.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.CustomsDeclaration.DRADERA;

namespace SCM.WMS7.Service.CustomsDeclaration.DRADERA
{
    /// <summary>
    /// 销售出库
    /// </summary>
    public class ImportSalesShippingOrderService : ImportBaseService<SalesShippingOrderDTO, ShippingOrderInfo, ShippingOrderEditDTO>
    {
        #region Field

        private ShippingAppService _shippingAppService;
        private List<ShippingOrderEditDTO> _shippingOrders;

        #endregion

        protected override string ExternalIdField => "EXTERNAL_ORDER_ID";

        protected override string[] KeyFields => new string[] { "EXTERNAL_ORDER_ID", "EXTERNAL_ORDER_ID2", "OWNER_ID", "REQUEST_SHIP_DATE", "CUSTOMER_ID" };

        public ImportSalesShippingOrderService(IWmsWorkContext unity, ShippingAppService shippingAppService) : base(unity)
        {
            this._shippingAppService = shippingAppService;
        }

        protected override void CheckOrder(SalesShippingOrderDTO item, ref List<ShippingOrderInfo> orders)
        {
            // Returns the stored orders with the same external order ID through the ref parameter.
            // An empty result passes without a status check.
            orders = this._orderInfo.Where(x => x.EXTERNAL_ORDER_ID == item.EXTERNAL_ORDER_ID).ToList();
            if (!orders.IsEmpty())
            {
                // Any order outside New status blocks the whole external ID, since only New orders
                // can be deleted and rebuilt.
                if (orders.Any(x => x.ORDER_STATUS_SC != OrderStatus.New))
                {
                    throw new BusinessException(("外部单号[" + item.EXTERNAL_ORDER_ID + "]存在非开放状态的订单").R());
                }
            }
        }

        protected override void RemoveOpenOrder()
        {
            // Skips deletion when nothing is stored yet or no rows remain after the checks.
            if (this._orderInfo.IsEmpty() || this._processDataDic.IsEmpty())
            {
                return;
            }
            var externalIds = this._processDataDic.Values.SelectMany(x => x).Select(x => x.EXTERNAL_ORDER_ID).Distinct().ToList();
            // Distinct keeps one SHIPPING_ORDER_ID per stored order even when many rows share an
            // external ID.
            var orderIds = this._orderInfo.Where(x => externalIds.Contains(x.EXTERNAL_ORDER_ID)).Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            var resss = this._shippingAppService.BatchDeleteOrder(orderIds, null);
            // Failed deletions are reported under the external order ID, found by matching each
            // result's DATA_ID to a loaded order.
            this.AddErrorResults(resss, r => this._orderInfo.FirstOrDefault(x => x.SHIPPING_ORDER_ID == r.DATA_ID).EXTERNAL_ORDER_ID);
        }

        protected override void BuildOrders()
        {
            // A fresh list on every call keeps CreatOrders from resending orders built earlier.
            this._shippingOrders = new List<ShippingOrderEditDTO>();
            if (_processDataDic.IsEmpty())
            {
                return;
            }
            foreach (var item in _processDataDic)
            {
                ShippingOrderEditDTO dto = new ShippingOrderEditDTO();
                // The order header is mapped from the group's first row only, and every row then
                // becomes a detail line.
                SCM.WMS7.DTO.AutoMapper.Extend(dto, item.Value.FirstOrDefault());
                dto.ORDER_TYPE_SC = "Sales";
                dto.ORDER_FROM_SC = OrderFromType.FromImport;
                int index = 1;
                foreach (var detail in item.Value)
                {
                    var dDetail = new ShippingOrderDetailEditDTO();
                    SCM.WMS7.DTO.AutoMapper.Extend(dDetail, detail);
                    // Detail lines are numbered from 1 in row order within each order.
                    dDetail.LINE_ID = index;
                    index += 1;
                    dto.ShippingOrderDetailList.Add(dDetail);
                }
                this._shippingOrders.Add(dto);
            }
        }

        protected override List<SCM.WMS7.DTO.Other.SyncResult> CreatOrders()
        {
            // Sends the list filled by BuildOrders, so that method must have run first.
            return this._shippingAppService.CreateShippinOrderAsPossible(this._shippingOrders);
        }

        /// <summary>
        /// The shipping orders already made for the imported external order IDs.
        /// </summary>
        protected override void LoadOrderInfo(IWmsWorkContext unity, List<string> externalIds)
        {
            // Reads only the ID, external ID and status that CheckOrder and RemoveOpenOrder use.
            this._orderInfo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>()
                .GetQueryableByQuery<shipping_order>(x => externalIds.Contains(x.EXTERNAL_ORDER_ID), false)
                .Select(x => new ShippingOrderInfo { SHIPPING_ORDER_ID = x.SHIPPING_ORDER_ID, EXTERNAL_ORDER_ID = x.EXTERNAL_ORDER_ID, ORDER_STATUS_SC = x.ORDER_STATUS_SC })
                .ToList();
        }
    }
}

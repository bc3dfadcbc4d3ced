/*
 * Applies transport details from an inbound batch to shipping orders, and provides static checks
 * and lookups for moving stock between locations. UpdateShippingOrderTransportInfo runs a few bulk
 * queries first: matching orders, carriers, and each order's trade-partner, udf and transport
 * rows. It then edits those loaded objects item by item, records SyncResult rows, and commits the
 * unit of work once at the end. GetLpnDetailByToLpnId finds the outer LPN of a case.
 * CheckSourceLoc and CheckMoveLoc throw BusinessException with code "MV00001" when a move's source
 * stock or locations fail validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using static Quantum.FrameWorkCore.WebUI.C;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using Newtonsoft.Json;
namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 修改订单运输信息
        /// </summary>
        /// <param name="data"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public List<SyncResult> UpdateShippingOrderTransportInfo(List<ShippingOrderTransportInfo> data, IWmsWorkContext unity)
        {
            List<SyncResult> result = new List<SyncResult>();

            // Both services come from the same context, so the edits made below through crud are
            // saved by the single uow.Commit after the loop.
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> uow = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            CrudRepositoryBase crud = unity.Resolve<CrudRepositoryBase>();

            List<string> waybillNos = data.Select(x => x.WAYBILL_NO).Distinct().RemoveNull().ToList();
            
            List<string> appointentOrderIds = data.Select(x => { return x.APPOINTMENT_ORDER_ID; }).Distinct().RemoveNull().ToList();
            // Orders are fetched with one OR query, so an order matches by either key. Every item
            // then searches this shared in-memory list instead of querying again.
            List<shipping_order> shippingOrdersInDB = crud.GetByQuery<shipping_order>(x => appointentOrderIds.Contains(x.APPOINTMENT_ORDER_ID) || waybillNos.Contains(x.WAYBILL_NO));

            List<string> carrierIds = data.Select(x => { return x.CARRIER_ID; }).Distinct().RemoveNull().ToList();
            List<carrier> carriersInDB = crud.GetByQuery<carrier>(x => carrierIds.Contains(x.CARRIER_ID));

            // Child rows are loaded only for the matched orders; later lookups take the first row
            // per SHIPPING_ORDER_ID.
            List<string> orderIds = shippingOrdersInDB.Select(n => n.SHIPPING_ORDER_ID).ToList();
            List<shipping_trade_partner> shippingTradePartners = crud.GetByQuery<shipping_trade_partner>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            List<shipping_udf> shippingUdfs = crud.GetByQuery<shipping_udf>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            List<shipping_transport> shippingTransports = crud.GetByQuery<shipping_transport>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));

            foreach (var item in data)
            {
                // Every result row for an item is labelled with its waybill, or with its
                // appointment id when the waybill is empty; e.g. WAYBILL_NO "" and
                // APPOINTMENT_ORDER_ID "A1" give "A1".
                string itemMsg = string.IsNullOrEmpty(item.WAYBILL_NO) ? item.APPOINTMENT_ORDER_ID : item.WAYBILL_NO;
                try
                {
                    // The appointment order id is tried first when one is given. The waybill
                    // number is used only when nothing matches.
                    List<shipping_order> csOrders = string.IsNullOrEmpty(item.APPOINTMENT_ORDER_ID) ? new List<shipping_order>() : shippingOrdersInDB.Where(n => n.APPOINTMENT_ORDER_ID == item.APPOINTMENT_ORDER_ID).ToList();
                    if (!csOrders.Any())
                    {
                        csOrders = shippingOrdersInDB.Where(n => n.WAYBILL_NO == item.WAYBILL_NO).ToList();
                    }

                    if (!csOrders.Any())
                    {
                        // The catch below turns this into an "N" row prefixed with the item label,
                        // and the loop moves on to the next item.
                        throw new BusinessException("未找到出库订单");
                    }

                    bool hasShippedOrder = false;
                    foreach (var order in csOrders)
                    {
                        var shippingTransportPartner = shippingTradePartners.FirstOrDefault(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                        var shippingUdf = shippingUdfs.FirstOrDefault(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                        var shippingTransport = shippingTransports.FirstOrDefault(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                        // Orders at or past Shipped are reported as failed and left unchanged. The
                        // item then gets no "Y" row.
                        if (order.ORDER_STATUS_SC >= DTO.Enum.OrderStatus.Shipped)
                        {
                            hasShippedOrder = true;
                            // One "N" row is added per shipped order, and the loop still processes
                            // the item's other orders. With two matches where one is shipped, the
                            // other order is still updated but the item gets no "Y" row.
                            result.Add(new SyncResult() { IS_OK = "N", DATA_ID = itemMsg, ERROR_MSG = R("WebApiService_000425") ?? "", DATA = item });
                            continue;
                        }

                        // Without a carrier id the order is skipped entirely, so door, trailer,
                        // driver, remark and waybill are not applied either; the item can still
                        // end with a "Y" row.
                        if (string.IsNullOrEmpty(item.CARRIER_ID))
                        {
                            continue;
                        }

                        if (carriersInDB.FirstOrDefault(n => n.CARRIER_ID == item.CARRIER_ID) == null)
                        {
                            // This path does not set hasShippedOrder, so the same item also
                            // receives the "Y" row at the end.
                            result.Add(new SyncResult() { IS_OK = "N", DATA_ID = itemMsg, ERROR_MSG = "[" + item.CARRIER_ID + "]" + R("WebApiService_000426"), DATA = item });
                            continue;
                        }

                        // Empty optional fields below leave the stored values unchanged; only
                        // non-empty input overwrites.
                        shippingTransportPartner.CARRIER_ID = item.CARRIER_ID;

                        if (!string.IsNullOrEmpty(item.CARRIER_NAME))
                        {
                            shippingTransportPartner.CARRIER_NAME = item.CARRIER_NAME;
                        }

                        if (!string.IsNullOrEmpty(item.WAYBILL_NO))
                        {
                            // The order object in shippingOrdersInDB is changed in place, so later
                            // items that look up by waybill see the new number.
                            order.WAYBILL_NO = item.WAYBILL_NO;
                        }

                        if (!string.IsNullOrEmpty(item.SO_REMARK))
                        {
                            shippingUdf.SO_REMARK = item.SO_REMARK;
                        }

                        if (!string.IsNullOrEmpty(item.DOOR))
                        {
                            shippingTransport.DOOR = item.DOOR;
                        }
                        if (!string.IsNullOrEmpty(item.TRAILER_NUMBER))
                        {
                            shippingTransport.TRAILER_NUMBER = item.TRAILER_NUMBER;
                        }
                        if (!string.IsNullOrEmpty(item.DRIVER_NAME))
                        {
                            shippingTransport.DRIVER_NAME = item.DRIVER_NAME;
                        }
                    }
                    // The item is reported as "Y" unless one of its orders was at or past Shipped.
                    if (!hasShippedOrder)
                    {
                        result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = itemMsg, DATA = item });
                    }
                }
                catch (Exception ex)
                {
                    // Edits already made to this item's orders before the exception stay on the
                    // entities and are saved by the commit below.
                    result.Add(new SyncResult() { IS_OK = "N", DATA_ID = itemMsg, ERROR_MSG = "[" + itemMsg + "]" + ex.Message, DATA = item });
                }
            }

            // A single commit covers all items, including those with "N" rows.
            uow.Commit(true);

            return result;
        }

        /// <summary>
        /// 获取最上层箱号明细
        /// </summary>
        /// <param name="toCaseID"></param>
        /// <param name="_lpndetailService"></param>
        /// <returns></returns>
        private static List<LpnDetailListQueryDTO> GetLpnDetailByToLpnId(string toCaseID, IInvLpnDetailService _lpndetailService)
        {
            string toLpnid = string.Empty;
            // The first detail row of the case supplies TO_LPN_ID, the outer LPN that holds the
            // case.
            List<LpnDetailListQueryDTO> largelist = _lpndetailService.GetLpnDetailListByCaseId(new List<string> { toCaseID });
            if (!largelist.IsEmpty())
            {
                toLpnid = largelist.FirstOrDefault().TO_LPN_ID;
                // An empty or "N/A" TO_LPN_ID gives an empty list. If the case itself has no rows,
                // that empty result is returned unchanged.
                if (!string.IsNullOrEmpty(toLpnid) && toLpnid != "N/A" && toLpnid != "")
                {
                    // Returns the detail rows for the whole outer LPN, not only those of the given
                    // case.
                    largelist = _lpndetailService.GetLpnDetailListByToLpnId(new List<string> { toLpnid });
                }
                else
                {
                    largelist = new List<LpnDetailListQueryDTO>();
                }
            }
            return largelist;
        }

        /// <summary>
        /// Validates the move source. The location must hold positive stock for ownerId and belong
        /// to a single owner. When isCheckFromSku is set it must also hold a single SKU, and its
        /// available quantity must cover qty.
        /// </summary>
        private static void CheckSourceLoc(string locId, string ownerId,
            string skuId, decimal qty, bool isCheckFromSku, CrudRepositoryBase _crud)
        {
            //校验库位
            var skuLoclist = _crud.GetByQuery<inv_sku_loc>(s => s.LOC == locId).Where(q => q.INV_QTY > 0).ToList();
            //库位上的SKU
            var list = skuLoclist.Where(s => s.OWNER_ID == ownerId).ToList();
            decimal? locSkuQty = (decimal)0;
            if (!list.IsEmpty())
            {
                // Distinct SKUs and owners are taken from all positive-stock rows at the location,
                // not only ownerId's. A location mixing owners is rejected even when ownerId has
                // stock there.
                var listsku = skuLoclist.Select(s => s.SKU_ID).Distinct().ToList();
                var listOwnerId = skuLoclist.Select(s => s.OWNER_ID).Distinct().ToList();
                if (listOwnerId != null && listOwnerId.Count > 1)
                {
                    throw new BusinessException(R("WebApi2ndService_000034"), "MV00001");
                }
                if (isCheckFromSku)
                {
                    if (listsku != null && listsku.Count > 1)
                    {
                        throw new BusinessException(R("WebApi2ndService_000035"), "MV00001");
                    }
                }

                // Available quantity is INV - ALLOCATED - PICKED - PUTAWAY, summed over matching
                // rows. For example, 10 - 3 - 2 - 0 = 5, so qty 6 throws. If skuId is absent the
                // sum is 0, so any positive qty throws.
                locSkuQty = list.Where(q => q.OWNER_ID == ownerId
                && q.SKU_ID == skuId).Sum(s =>
                s.INV_QTY - s.ALLOCATED_QTY - s.PICKED_QTY - s.PUTAWAY_QTY);
                if (qty > locSkuQty)
                {
                    throw new BusinessException(R("WebApi2ndService_000036"),
                        "MV00001");
                }
            }
            else
            {
                // Thrown when ownerId has no row with INV_QTY > 0 at the location.
                throw new BusinessException(R("WebApi2ndService_000037"), "MV00001");
            }
        }

        /// <summary>
        /// The same source and target are rejected only when checkLocIsEmpty is true. Both ids must
        /// resolve through GetByID, and the source is checked first.
        /// </summary>
        private static void CheckMoveLoc(string locId, string toLocId, bool checkLocIsEmpty, CrudRepositoryBase _crud)
        {
            if (checkLocIsEmpty && locId == toLocId)
            {
                throw new BusinessException(R("WebApi2ndService_000038"), "MV00001");
            }

            var location = _crud.GetByID<location>(locId);
            if (location == null)
            {
                throw new BusinessException(R("WebApi2ndService_000039"), "MV00001");
            }
            var toLocation = _crud.GetByID<location>(toLocId);
            if (toLocation == null)
            {
                throw new BusinessException(R("WebApi2ndService_000040"), "MV00001");
            }
        }

        public List<SyncResult> ExecResult3rd
        {
            // Returns the execResult3rd list itself, so callers see and share the same instance.
            get { return execResult3rd; }
        }
    }
}

/*
 * Checks a stock move between two locations before it runs, and applies batches of transport
 * details to shipping orders. The move check runs four steps in a fixed order: both locations
 * exist, the source has enough stock, the target case has room when one is given, and the target
 * location has room. Each step stops the move by throwing BusinessException. The transport update
 * loads every referenced order and its related rows in a few batched queries. It then edits those
 * loaded entities item by item, records SyncResult rows, and commits once at the end.
 */
using Autofac;
using AutoMapper;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CachingEx.CyclicLiveCacheExtensions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.FlowEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ContractMethod;
using SCM.WMS7.Service.Common.HtpClientHelper;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.RequestFactory;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using WmsWorkContext = Quantum.Framework.IWmsWorkContext;
using static Quantum.FrameWorkCore.WebUI.C;
using Quantum.FrameWorkCore.Utility;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 内部新增单据获取各基础信息服务实现
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 移位校验

        /// <summary>
        /// 移位校验
        /// </summary>
        public MessageInfo CheckMoveLocAndMaxLpnQyt(string locId, string toLocId, string ownerId, string skuId,decimal qty, string toCaseId,bool checkLocIsEmpty)
        {
            // One repository instance is resolved here and shared by the checks below, so they all
            // read through the same repository.
            var _crud = unity.Resolve<CrudRepositoryBase>();

            // Location existence is checked first, so the stock and capacity queries below only
            // run for location ids that exist.
            CheckMoveLoc(locId,toLocId,checkLocIsEmpty,_crud);

            // Passing true when a target case id is given makes the source check also reject a
            // source location that holds more than one SKU.
            CheckSourceLoc(locId, ownerId, skuId, qty, !string.IsNullOrEmpty(toCaseId), _crud);

            if (!string.IsNullOrEmpty(toCaseId))
            {
                ChecktoCaseIdPackQty(ownerId, qty, toCaseId);
            }

            // Target capacity is checked last, after the source has been shown to hold enough
            // stock.
            CheckInvLocMaxQty(toLocId, ownerId, skuId, _crud);

            // Success is signalled by returning null. Every failure leaves this method as a
            // BusinessException thrown by one of the checks above.
            return null;
        }

        /// <summary>
        /// Expands a case id to all detail rows on the same TO_LPN_ID. The first detail's TO_LPN_ID
        /// selects the group. An empty id or "N/A" yields an empty list, so the capacity check that
        /// uses the result is skipped.
        /// </summary>
        private static List<LpnDetailListQueryDTO> GetLpnDetailByToLpnId(string toCaseID, IInvLpnDetailService _lpndetailService)
        {
            var toLpnId = string.Empty;
            var details = _lpndetailService.GetLpnDetailListByCaseId(new List<string> { toCaseID });
            if (!details.IsEmpty())
            {
                toLpnId = details.FirstOrDefault().TO_LPN_ID;
                // The literal "N/A" is treated the same as no id.
                if (!string.IsNullOrEmpty(toLpnId) && toLpnId != "N/A" && toLpnId != "")
                {
                    details = _lpndetailService.GetLpnDetailListByToLpnId(new List<string> { toLpnId });
                }
                else
                {
                    // A case that is not on any TO_LPN_ID returns no rows, not just its own rows.
                    details = new List<LpnDetailListQueryDTO>();
                }
            }
            return details;
        }

        /// <summary>
        /// Rejects the move when the moved qty plus the number of detail rows already on the
        /// target's TO_LPN_ID is more than the SKU's pack PACK_QTY.
        /// </summary>
        private void ChecktoCaseIdPackQty(string ownerId, decimal qty, string toCaseId)
        {
            var _lpndetailService = unity.Resolve<IInvLpnDetailService>();
            var details = GetLpnDetailByToLpnId(toCaseId, _lpndetailService);
            if (!details.IsEmpty())
            {
                // The SKU and owner are taken from the first detail row only.
                var detail = details.FirstOrDefault();
                var skuIds = detail.SKU_ID;
                var skus = _skuCrud.GetByQuery(n => n.OWNER_ID == ownerId && skuIds == n.SKU_ID);
                var _skuPackService = unity.Resolve<ISkuPackService>();
                var skus1 = skus.FirstOrDefault(n => detail.OWNER_ID == n.OWNER_ID && detail.SKU_ID == n.SKU_ID);
                if (skus1 != null)
                {
                    _skuPackService.SetData(skus1);
                    // A missing PACK_QTY becomes 0 below, so any positive qty then fails the
                    // check.
                    var skuTbPack = _skuPackService.GetPack("4", true);
                    decimal packQty = skuTbPack.PACK_QTY.GetValueOrDefault();
                    int _lpnFactPackQty = details.Count;
                    // Example: qty 3 with 5 detail rows against a pack qty of 8 passes, because 8
                    // is not greater than 8. A qty of 4 gives 9 and throws.
                    if ((qty + _lpnFactPackQty) > packQty)
                    {
                        throw new BusinessException(C.R("WebApi2ndService_000033"), "MV00003");//"上架箱数与托盘上箱数量之和大于托盘预设箱数!"
                    }
                }
            }
        }

        /// <summary>
        /// Validates the source location. Only rows with INV_QTY &gt; 0 are counted. If the owner
        /// has none, the check throws as insufficient stock. The location must also hold a single
        /// owner, and a single SKU when isCheckFromSku is true.
        /// </summary>
        private static void CheckSourceLoc(string locId, string ownerId, string skuId,decimal qty,bool isCheckFromSku, CrudRepositoryBase _crud)
        {
            var fromLocs = _crud.GetByQuery<inv_sku_loc>(s => s.LOC == locId).Where(q => q.INV_QTY > 0).ToList();
            var invSkuLocs = fromLocs.Where(s => s.OWNER_ID == ownerId).ToList();
            decimal? inv = 0;
            if (!StringHelper.IsEmpty(invSkuLocs))
            {
                // The SKU and owner counts use all positive-stock rows at the location, not only
                // this owner's rows. Stock from another owner therefore triggers the multi-owner
                // error.
                var skuCount = fromLocs.Select(s => s.SKU_ID).Distinct().ToList();
                var OwnerIdCount = fromLocs.Select(s => s.OWNER_ID).Distinct().ToList();
                if (OwnerIdCount != null && OwnerIdCount.Count > 1)
                {
                    throw new BusinessException(C.R("WebApi2ndService_000034"), "MV00001");//"货位为多货主货位此方式不支持(作业位+填写托码+仓库配置)!"
                }
                if (isCheckFromSku && skuCount != null && skuCount.Count>1)
                {
                    throw new BusinessException(C.R("WebApi2ndService_000035"), "MV00001");//"货位为混放货位此方式不支持(作业位+（填写托码&不填托码）+仓库配置)!"
                }
                // Available qty is inventory minus allocated, picked and putaway, summed over the
                // owner and SKU rows. Example: INV 10, allocated 2, picked 1, putaway 0 gives 7,
                // so a qty of 8 throws.
                inv = invSkuLocs.Where(q => q.OWNER_ID == ownerId && q.SKU_ID == skuId).Sum(s => s.INV_QTY - s.ALLOCATED_QTY - s.PICKED_QTY - s.PUTAWAY_QTY);
                if (qty > inv)
                {
                    throw new BusinessException(C.R("WebApi2ndService_000036"), "MV00001");//"来源货位库存不足!"
                }
            }
            else
            {
                throw new BusinessException(C.R("WebApi2ndService_000037"), "MV00001");//"来源货位库存不足!"
            }
        }

        /// <summary>
        /// Confirms that both location ids exist. The same-location rejection applies only when
        /// checkLocIsEmpty is true, so a move from a location to itself is otherwise allowed.
        /// </summary>
        private static void CheckMoveLoc(string locId, string toLocId, bool checkLocIsEmpty, CrudRepositoryBase _crud)
        {
            if (checkLocIsEmpty)
            {
                if (locId == toLocId)
                {
                    throw new BusinessException(C.R("WebApi2ndService_000038"), "MV00001");//"移入货位与移除货位相同!"
                }
            }
            var locIdLoc = _crud.GetByID<location>(locId);
            if (locIdLoc == null)
            {
                throw new BusinessException(C.R("WebApi2ndService_000039"), "MV00001");//"移除货位不存在!"
            }
            var toLocIdLoc = _crud.GetByID<location>(toLocId);
            if (toLocIdLoc == null)
            {
                throw new BusinessException(C.R("WebApi2ndService_000040"), "MV00001");//"移入货位不存在!"
            }
        }

        /// <summary>
        /// 检查移入货位是否满了
        /// </summary>
        /// <param name="toLocId"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="_crud"></param>
        private void CheckInvLocMaxQty(string toLocId, string ownerId, string skuId, CrudRepositoryBase _crud)
        {
            // A MAX_LPN_QTY of 0 or less, or a target location that is not found, skips the
            // capacity check entirely.
            var toLoc = _crud.GetByID<location>(toLocId);
            if (toLoc != null && toLoc.MAX_LPN_QTY > 0)
            {
                var invSkuLocs = _crud.GetByQuery<inv_sku_loc>(s => s.OWNER_ID == ownerId && s.LOC == toLocId).Where(q => q.INV_QTY > 0).ToList();
                if (!StringHelper.IsEmpty(invSkuLocs))
                {
                    var skuCount = invSkuLocs.Select(n => n.SKU_ID).Distinct().ToList();
                    // The rows were filtered by ownerId above, so ownerId2 is the same owner. The
                    // SKU master rows are fetched in one query for all SKUs found.
                    var ownerId2 = invSkuLocs.First().OWNER_ID;
                    var skus = _skuCrud.GetByQuery(n => n.OWNER_ID == ownerId2 && skuCount.Contains(n.SKU_ID));
                    var skuPackService = unity.Resolve<ISkuPackService>();

                    // Rows are grouped by SKU, so each SKU's pallet count is estimated once from
                    // its total available qty.
                    Dictionary<string, List<inv_sku_loc>> dic = invSkuLocs.GroupBy(g => g.SKU_ID).ToDictionary(p => p.Key, p => p.ToList());
                    decimal newQty = 0;
                    foreach (var invCount in dic)
                    {
                        var inv = invCount.Value.Sum(s => s.INV_QTY - s.ALLOCATED_QTY - s.PICKED_QTY - s.PUTAWAY_QTY);
                        var invsku = invCount.Value.FirstOrDefault();
                        var sku = skus.FirstOrDefault(n => invsku.OWNER_ID == n.OWNER_ID && invsku.SKU_ID == n.SKU_ID);
                        // SKUs with no master record, and SKUs whose available qty is zero or
                        // less, add nothing to the estimate.
                        if (sku != null)
                        {
                            skuPackService.SetData(sku);
                            var pack = skuPackService.GetPack("4", true);
                            var packQty = pack.PACK_QTY;
                            var packQt = packQty.GetValueOrDefault();
                            if (inv > 0)
                            {
                                // A pack qty of 0 is treated as 1 to avoid dividing by zero, and
                                // partial pallets round up. Example: 25 available at pack 10
                                // counts 3, and 4 available at pack 0 counts 4.
                                newQty = newQty + Math.Ceiling((inv / (packQt == 0 ? 1 : packQt)).GetDecValue());
                            }
                        }
                    }
                    // Uses >= because the move needs one more slot. With the 7 pallets from the
                    // example above and MAX_LPN_QTY 7, the location counts as full.
                    if (newQty >= toLoc.MAX_LPN_QTY)
                    {
                        throw new BusinessException(C.R("WebApi2ndService_000041"), "MV00002");//"移入货位已满!"
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// 第三方同步执行结果
        /// </summary>
        public List<SyncResult> ExecResult3rd
        {
            get
            {
                // Returns the stored list itself, so callers see and share the same instance.
                return execResult3rd;
            }
        }

        /// <summary>
        /// 修改订单运输信息
        /// </summary>
        /// <param name="data"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public List<SyncResult> UpdateShippingOrderTransportInfo(List<ShippingOrderTransportInfo> data, IWmsWorkContext unity)
        {
            // Holds results for every input item, successful or failed, in input order.
            List<SyncResult> result = new List<SyncResult>();

            // The unity parameter hides the class member of the same name, so these services come
            // from the context passed in by the caller.
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> uow = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            CrudRepositoryBase crud = unity.Resolve<CrudRepositoryBase>();

            // Null ids are removed before the queries. Orders are fetched once when they match
            // either an appointment id or a waybill from any item.
            List<string> waybillNos = data.Select(x => x.WAYBILL_NO).Distinct().RemoveNull().ToList();
            
            List<string> appointentOrderIds = data.Select(x => { return x.APPOINTMENT_ORDER_ID; }).Distinct().RemoveNull().ToList();
            List<shipping_order> shippingOrdersInDB = crud.GetByQuery<shipping_order>(x => appointentOrderIds.Contains(x.APPOINTMENT_ORDER_ID) || waybillNos.Contains(x.WAYBILL_NO));

            List<string> carrierIds = data.Select(x => { return x.CARRIER_ID; }).Distinct().RemoveNull().ToList();
            List<carrier> carriersInDB = crud.GetByQuery<carrier>(x => carrierIds.Contains(x.CARRIER_ID));

            // Trade partner, UDF and transport rows for all fetched orders are loaded up front.
            // The loop below only looks them up in memory.
            List<string> orderIds = shippingOrdersInDB.Select(n => n.SHIPPING_ORDER_ID).ToList();
            List<shipping_trade_partner> shippingTradePartners = crud.GetByQuery<shipping_trade_partner>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            List<shipping_udf> shippingUdfs = crud.GetByQuery<shipping_udf>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            List<shipping_transport> shippingTransports = crud.GetByQuery<shipping_transport>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));

            foreach (var item in data)
            {
                // Results are labelled with the waybill number when present, otherwise with the
                // appointment order id.
                string itemMsg = string.IsNullOrEmpty(item.WAYBILL_NO) ? item.APPOINTMENT_ORDER_ID : item.WAYBILL_NO;
                // Each item runs in its own try block, so one failing item adds an "N" row and the
                // other items still proceed.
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
                        // Raised inside the try, so it becomes an "N" result for this item only.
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
                            result.Add(new SyncResult() { IS_OK = "N", DATA_ID = itemMsg, ERROR_MSG = R("WebApiService_000425") ?? "", DATA = item });
                            continue;
                        }

                        if (string.IsNullOrEmpty(item.CARRIER_ID))
                        {
                            // With no carrier id, the order is left unchanged, yet the item still
                            // counts as successful.
                            continue;
                        }

                        if (carriersInDB.FirstOrDefault(n => n.CARRIER_ID == item.CARRIER_ID) == null)
                        {
                            // An unknown carrier id adds an "N" row and skips the field updates
                            // for this order.
                            result.Add(new SyncResult() { IS_OK = "N", DATA_ID = itemMsg, ERROR_MSG = "[" + item.CARRIER_ID + "]" + R("WebApiService_000426"), DATA = item });
                            continue;
                        }

                        // Only the carrier id is always written. Each other field is copied only
                        // when the input value is non-empty, so empty inputs keep the stored
                        // values.
                        shippingTransportPartner.CARRIER_ID = item.CARRIER_ID;

                        if (!string.IsNullOrEmpty(item.CARRIER_NAME))
                        {
                            shippingTransportPartner.CARRIER_NAME = item.CARRIER_NAME;
                        }

                        if (!string.IsNullOrEmpty(item.WAYBILL_NO))
                        {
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
                    if (!hasShippedOrder)
                    {
                        result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = itemMsg, DATA = item });
                    }
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult() { IS_OK = "N", DATA_ID = itemMsg, ERROR_MSG = "[" + itemMsg + "]" + ex.Message, DATA = item });
                }
            }

            // A single commit saves the changes made to the loaded entities for all items
            // together, after every item has been processed.
            uow.Commit(true);

            return result;
        }
    }
}

/*
 * Executes stock-up picking for a shipping order and commits it, all under a lock keyed by the
 * order id or, failing that, the case id. ShippingOrderPalletSku finds the order and its not fully
 * picked stock-up lines for one SKU, then hands them to ShippingOrderStockupPick. That method
 * checks the quantity and may bind the pick to the scanned case's LPN rows. It then either
 * reshapes order lines for PALLET-class SKUs or spreads the quantity over the lines, builds
 * stock-up rows, runs ShippingStockupService without committing, and finally forces a commit.
 * CacheShippingOrderRelatedData is the shared state: it is registered for the order first, then
 * read and modified by later steps and passed to the stock-up service. FillingParam separately
 * defaults a receiving API parameter, possibly from the destination warehouse's configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.Contract.Message.IService.Proxy;
using SCM.Contract.Message.DTO;
using SCM.WMS7.DTO.Api.Telvovik;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Enum;
using SCM.Contract.Configration.IService.Proxy;
using SCM.Contract.Configration.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum.ConstParam;
using Quantum.FrameWorkCore.CopyCatHelper;
using Quantum.Framework.WebApiHelper;
using System.Net.Http;
using SCM.Contract.Message.IService;
using SCM.Contract.Message.DTO.Model;
using SCM.WMS7.Service.Common.Foundation;
using SCM.WMS7.DTO.Api;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Applications.Tools;
using Quantum.MonitorCore.MonitorAgent;
using FunctionStatusProxyService;
using FunctionStatusProxyService.Func.QuantumLock;
using Quantum.Framework.Core.NetCore;
using SCM.Contract.Mobile.IService.Proxy;
using SCM.WMS7.Service.PickExec;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.FilterSortItem;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Models.Foundation;
using SCM.Contract.Log.IService.Proxy;
using SCM.Contract.Log.DTO.Model;
using Quantum.Applications;
using SCM.WMS7.DTO;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.Contract.Common.IService.Proxy;

namespace SCM.WMS7.Service.CustomsDeclaration
{
	public partial class TelvovikService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.CustomsDeclaration.ITelvovikService
    {
        /// <summary>
        /// Picks a whole pallet of one SKU for the order (given by its id, or else by its external
        /// id): the order's open stock-up lines of that SKU go through ShippingOrderStockupPick.
        /// </summary>
        public void ShippingOrderPalletSku(string shippOrderId, string exterOrderId, string skuId, decimal qty)
        {
            // The order id wins when given; otherwise the first order with the external id is
            // used.
            var order = string.IsNullOrEmpty(shippOrderId)
                ? _repo.GetQueryableByQuery<shipping_order>(n => n.EXTERNAL_ORDER_ID == exterOrderId).FirstOrDefault()
                : _repo.GetByID<shipping_order>(shippOrderId);
            // When an external id is supplied, it must match the order found, so a mismatched id
            // pair is rejected like a missing order.
            if (order == null || (!string.IsNullOrEmpty(exterOrderId) && order.EXTERNAL_ORDER_ID != exterOrderId))
            {
                throw new BusinessException(C.R($"出库单{shippOrderId},{exterOrderId}不存在"));
            }
            // Only lines whose PICKED_QTY is still below STOCKUP_QTY are taken, so fully picked
            // lines are never re-sent.
            var stockups = WmsAutoMapper.Mapper.Map<List<shipping_stockup_detail>, List<ShippingWaveStockupDTO>>(
                _repo.GetByQuery<shipping_stockup_detail>(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && n.SKU_ID == skuId && n.PICKED_QTY < n.STOCKUP_QTY));
            if (!stockups.Any())
            {
                throw new BusinessException(C.R("未查询到符合条件的备货明细,请检查!"));
            }
            // No case id is passed, so the LPN binding steps in ShippingOrderStockupPick are
            // skipped, and toLpnId stays empty in UDF3 of the fresh settings object.
            ShippingOrderStockupPick(order.SHIPPING_ORDER_ID, null, stockups, qty, true, new UDFSettingDTO());
        }

        /// <summary>
		/// 暂存出库操作执行 MainNoCommit
		/// </summary>
		/// <param name="qty">拣货量</param>
		public void ShippingOrderStockupPick(string shippingOrderId, string caseId, List<ShippingWaveStockupDTO> stockups, decimal qty, bool IsPalletPick, UDFSettingDTO udfSetting)
        {
            // NoWait means a concurrent call for the same order or case does not queue behind this
            // one; the using block holds the lock until after the commit at the end.
            using (var qp = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<SCM.WMS7.DTO.Enum.OrderOperationDesc>(
                "ShippingStockupExec", shippingOrderId ?? caseId, null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                // The warehouse id is set before Lock(), so the lock is scoped to the current
                // warehouse.
                qp.SetWhId(CommonMethod.GetWhGid(_unity));
                qp.Lock();

                // Quantity is validated only after locking; zero or negative picks are refused
                // before any data is loaded.
                if (qty <= 0)
                {
                    throw new BusinessException(C.R("PICKED_QTY") + "必须大于0");
                }
                // Owner and SKU come from the first DTO, so stockups must be non-empty and all of
                // one SKU; an empty list fails here on the index.
                var param = new
                {
                    ownerId = stockups[0].OWNER_ID,
                    skuId = stockups[0].SKU_ID,
                    orderLineIds = stockups.Select(n => n.ORDER_LINE_ID).Distinct().ToList(),
                    lineIds = stockups.Select(n => n.LINE_ID).Distinct().ToList(),
                    relateData = this._unity.Resolve<CacheShippingOrderRelatedData>(),
                };
                CacheOwnerInfo cached = this._unity.Resolve<CacheOwnerInfo>();
                // The SKU is registered in the owner cache so that GetSku below can return it.
                cached.RegisterSku(param.ownerId, param.skuId);
                // The related data is loaded for this order, limited to detail lines whose LINE_ID
                // is among the DTOs' ORDER_LINE_IDs; later GetDetail, GetDetails and
                // GetStockupDetails read from this.
                param.relateData.Register(shippingOrderId,
                    h => param.orderLineIds.Contains(h.LINE_ID));

                //查询备货明细
                List<shipping_stockup_detail> vStockupDetail = param.relateData.GetStockupDetails().Where(n => param.lineIds.Contains(n.LINE_ID)).ToList();

                sku skuInfo = cached.GetSku(param.ownerId, param.skuId, false);
                var locs = stockups.Select(n => n.LOC).Distinct().ToList();
                if (locs.Any())
                {
                    // Stock-up rows are further narrowed to the DTOs' locations; this list is only
                    // used for the case check below.
                    vStockupDetail = vStockupDetail.Where(n => locs.Contains(n.LOC)).ToList();
                }

                List<shipping_order_detail> vOrderDetail = param.relateData.GetDetails();
                var toLpnId = string.Empty;
                // A scanned case must resolve to an lpn_detail; its TO_LPN_ID becomes toLpnId,
                // which stays null when no row matches.
                if (!string.IsNullOrEmpty(caseId))
                {

                    //扫tocaseId 必填
                    var lpnDetail = _repo.GetQueryableByQuery<lpn_detail>(n => n.TO_CASE_ID == caseId).FirstOrDefault();
                    CheckLpnDetailCaseId(vOrderDetail, vStockupDetail, lpnDetail, caseId, param.skuId);

                    toLpnId = lpnDetail?.TO_LPN_ID;
                }

                List<lpn_detail> lpnDetails = null;

                if (!string.IsNullOrEmpty(toLpnId))
                {
                    // Only boxes of that LPN not yet assigned to any shipping order count as
                    // available for this pick.
                    lpnDetails = _repo.GetQueryableByQuery<lpn_detail>(n => n.TO_LPN_ID == toLpnId && string.IsNullOrEmpty(n.SHIPPING_ORDER_ID)).ToList();
                    CheckLpnDetailQty(lpnDetails, qty);
                }

                //需要拣货的quantity
                bool isOnePallet = false;
                // SKU class is compared trimmed and upper-cased, so " pallet " also selects the
                // whole-line pallet branch.
                if (skuInfo != null && !string.IsNullOrWhiteSpace(skuInfo.SKU_CLASS_ID) && skuInfo.SKU_CLASS_ID.Trim().ToUpper() == "PALLET")
                {
                    isOnePallet = true;
                    var spalletCountSum = default(decimal);
                    foreach (var spalletStockupDetail in stockups.GroupBy(n => n.ORDER_LINE_ID))
                    {
                        var lineId_1 = spalletStockupDetail.Key;
                        var orderDetail = param.relateData.GetDetail(lineId_1.Value);
                        var stockupDetailMount = param.relateData.GetStockupDetails().Where(n => n.ORDER_LINE_ID == lineId_1).ToList();
                        // Lines whose ORDER_QTY already equals qty are left untouched. Otherwise
                        // the line is rewritten to qty, which is allowed only when it has exactly
                        // one stock-up row both in the cache and among the DTOs.
                        if (orderDetail.ORDER_QTY != qty)
                        {
                            if (stockupDetailMount.Count() > 1 || spalletStockupDetail.Count() > 1)
                            {
                                throw new BusinessException("订单明细有多行备货明细,无法处理");
                            }
                            foreach (var stockupDetail in spalletStockupDetail)
                            {
                                stockupDetail.PICKED_QTY = qty;
                                var stockupDetailModel = stockupDetailMount
                                    .FirstOrDefault(n => n.LINE_ID == stockupDetail.LINE_ID);
                                if (stockupDetailModel != null)
                                {
                                    // This reads ORDER_QTY before it is overwritten after the
                                    // loop. The GetDecReduce result of old quantity and qty
                                    // accumulates in spalletCountSum, which is later applied to
                                    // the order totals.
                                    spalletCountSum += CommonMethod.GetDecReduce(orderDetail.ORDER_QTY, qty);
                                    stockupDetailModel.STOCKUP_QTY = qty;
                                }
                            }
                            orderDetail.ORDER_QTY = qty;
                            orderDetail.STOCKUP_QTY = qty;
                            orderDetail.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                        }
                    }

                    shipping_order order = param.relateData.GetOrder();
                    // Both order totals are passed through GetDecReduce with the accumulated sum,
                    // keeping them aligned with the rewritten line quantities.
                    order.TOTAL_ORDER_QTY = CommonMethod.GetDecReduce(order.TOTAL_ORDER_QTY, spalletCountSum);
                    order.TOTAL_STOCKUP_QTY = CommonMethod.GetDecReduce(order.TOTAL_STOCKUP_QTY, spalletCountSum);
                }
                #region 线下订单且拣货总量小于待拣量时需要根据拣货总量去拣货
                // Each DTO's incoming PICKED_QTY acts as that line's cap, and qty is consumed in
                // list order. Example: qty 5 with caps 3, 4, 2 leaves 3, then sets 2, then 0. Qty
                // 10 with the same caps leaves 1 over and throws.
                if (!isOnePallet)
                {
                    decimal qtyLeft = qty;
                    foreach (var item in stockups)
                    {
                        if (qtyLeft > 0)
                        {
                            if (qtyLeft <= item.PICKED_QTY)
                            {
                                item.PICKED_QTY = qtyLeft;
                                qtyLeft = 0;
                            }
                            else
                            {
                                qtyLeft = qtyLeft - item.PICKED_QTY.GetValueOrDefault();
                            }
                        }
                        else
                        {
                            item.PICKED_QTY = 0;
                        }
                    }
                    var pickedQtyTotle = stockups.Sum(s => s.PICKED_QTY);
                    if (qtyLeft > 0)
                    {
                        throw new BusinessException(C.R($"剩余待拣量:{pickedQtyTotle},拣货数量:{qty},大于待拣量:{qtyLeft} 不允许拣货"));
                    }
                }
                #endregion
                // Lines set to zero above are dropped, so only lines that actually pick reach the
                // stock-up service.
                stockups = stockups.Where(s => s.PICKED_QTY > 0).ToList();

                var stockupDetails = new List<shipping_stockup_detail>();

                stockups.ForEach(n =>
                {
                    // Each DTO becomes a full stock-up row carrying the order id, the SKU and the
                    // quantity to pick.
                    stockupDetails.Add(CreateStockupDetailsFromShippingWaveDTO(param.skuId, param.relateData.GetOrder(), n, param.relateData));
                });

                //线下暂存出库调用明细
                var serv = this._unity.Resolve<ShippingStockupService>();
                // The target LPN reaches the stock-up service through UDF3; this mutates the
                // caller's settings object.
                udfSetting.UDF3 = toLpnId;
                serv.SetUdfSetting(udfSetting);
                // Candidate inventory is the owner's SKU stock with positive available quantity.
                var invs = this._repo.GetByQuery<vinventory>(n => n.OWNER_ID == param.ownerId && n.SKU_ID == param.skuId && n.AVAILABLE_QTY > 0, true, true);

                serv.SetRelateData(param.relateData);
                serv.SetStockupPickDatas(stockupDetails, invs);
                // Execution does not commit by itself; LPN assignment runs afterwards so that it
                // is part of the same forced commit.
                serv.StockupExecMainNoCommit();

                UpdateLpnDetail(lpnDetails, qty, shippingOrderId);

                //强制commit
                _unitOfWorkWrap.ResetCommit();
                _unitOfWorkWrap.Commit();
            }
        }

        /// <summary>
        /// The stock-up line to execute: a copy of the order's stock-up row the DTO stands for,
        /// picking the DTO's PICKED_QTY (the stored row itself is not changed).
        /// </summary>
        private shipping_stockup_detail CreateStockupDetailsFromShippingWaveDTO(string skuId, shipping_order order, ShippingWaveStockupDTO stockup, CacheShippingOrderRelatedData relateData)
        {
            var stockupDetail = new shipping_stockup_detail();
            var orgStockupDetail = relateData.GetStockupDetails().FirstOrDefault(n => n.LINE_ID == stockup.LINE_ID);
            if (orgStockupDetail != null)
            {
                // When the DTO matches a cached stock-up row by LINE_ID, the row's fields are
                // taken; otherwise the DTO is mapped directly.
                stockupDetail.Extend(orgStockupDetail);
            }
            else
            {
                WmsAutoMapper.Mapper.Map(stockup, stockupDetail);
            }
            // These three fields are overwritten in both cases, so the order, SKU and pick
            // quantity always come from the caller.
            stockupDetail.SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID;
            stockupDetail.SKU_ID = skuId;
            stockupDetail.PICKED_QTY = stockup.PICKED_QTY;
            return stockupDetail;
        }

        void UpdateLpnDetail(List<lpn_detail> lpnDetails, decimal qty, string shippingOrderId)
        {
            // A null list means no case was scanned, so no boxes are assigned.
            if (lpnDetails == null)
            {
                return;
            }
            // The cast truncates the quantity: 2.7 becomes 2, so two boxes are assigned.
            var qtyInt = (int)qty;
            // The most recently created boxes are assigned first; the earlier count check
            // guarantees at least qty of them exist.
            lpnDetails = lpnDetails.OrderByDescending(n => n.CREATED_DATE).Take(qtyInt).ToList();
            lpnDetails.ForEach(s =>
            {
                s.SHIPPING_ORDER_ID = shippingOrderId;
            });
        }
        void CheckLpnDetailQty(List<lpn_detail> lpnDetails, decimal qty)
        {
            // An LPN with no unassigned boxes is rejected with its own error code.
            if (lpnDetails.IsEmpty())
            {
                throw new BusinessException(C.R("WebApi2ndService_000030!"), "PCK00001");
            }
            // Boxes are counted whole: 3 boxes with qty 4 fails, and so does qty 3.5, since 3 <
            // 3.5.
            if ((decimal)lpnDetails.Count < qty)
            {
                throw new BusinessException($"扫描箱数量为{qty}大于未出库箱数量{lpnDetails.Count}，请按{"PCK00001"}操作");
            }
        }

        void FillingParam(ReceivingDZeroOutWarehouseApiDTO param, shipping_order order)
        {
            // An empty target location defaults to STAGE, and LOT_ATTR04 is always set to Y;
            // skuLot must be non-null.
            param.toLoc = string.IsNullOrEmpty(param.toLoc) ? "STAGE" : param.toLoc;
            param.skuLot.LOT_ATTR04 = "Y";
            if (order != null && !string.IsNullOrEmpty(order.DEST_WH_GID))
            {
                var softUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                // Only the first matching configuration row is needed, so one page of size one is
                // requested.
                var searchParam = new SearchParameters
                {
                    PageInfo = new PageInfo
                    {
                        CurrentPage = 1,
                        PageSize = 1
                    }
                };
                // The filters select the active configuration of the order's destination warehouse
                // within the logged-in user's TTID.
                searchParam.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "IS_ACTIVE", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualTo, Value = "Y" });
                searchParam.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "WH_GID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualTo, Value = order.DEST_WH_GID });
                searchParam.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "TTID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualTo, Value = softUser.TTID });
                var whconfig = SCM.Contract.RoleManage.IService.Proxy.UserInfoServiceProxy.GetInstance().GetWHConfigData((SearchParameters)searchParam)?.FirstOrDefault();
                // LOT_ATTR07 is set only when a configuration exists and WHCONFIGUDF2 is
                // non-empty; otherwise its current value is kept.
                if (whconfig != null && !string.IsNullOrEmpty(whconfig.WHCONFIGUDF2))
                {
                    param.skuLot.LOT_ATTR07 = whconfig.WHCONFIGUDF2.Trim();
                }
            }
        }
    }
}

/*
 * Picks a whole pallet (LPN) at a location against a shipping order in one locked, committed
 * operation. After locking the order and loading its related data, it reads the pallet's
 * inventory. It spreads the pallet's available quantity over the order's stockup lines for that
 * location and SKU. The resulting pick details go first through the allocation processor, then
 * through the pick processor. The created picks are then attached to the order's load order, and
 * any exception is rethrown as a BusinessException.
 */
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore.AJAXResponse;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JMessage;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Parameter;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Adaptors;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Efficiency;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.ShippingOccupy;
using SCM.WMS7.Service.Common.ShippingOrderPlugins;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DorletixService : BaseService, IDorletixService, IAppService
    {

        /// <summary>
        /// 托盘整托拣货
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        public void ShippingPickByLpn(string id, string loc, string lpnId)
        {
            try
            {
                var stockupProcessor = _unity.Resolve<StockupProcessor>();
                var allocationProc = _unity.Resolve<AllocationProcessor>();
                var pickProc = _unity.Resolve<PickProcessor>();
                var loadOrderService = _unity.Resolve<ILoadOrderService>();
                var shippingReatedData = _unity.Resolve<CacheShippingOrderRelatedData>();

                // The lock is keyed by "Pick" and the order id, with the LPN as extra info, and is
                // released when the using block disposes it.
                using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("Pick", id, condition: QuantumLockManagerProxy.LockCondition.NoWait, otherInfoStr: lpnId))
                {
                    lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                    lockManager.SetExpireTime(300000);
                    lockManager.Lock();

                    // Register must run before CheckOrderExist and GetOrder, which read the data
                    // it loads for this order id.
                    shippingReatedData.Register(id);
                    CheckOrderExist(shippingReatedData);
                    var order = shippingReatedData.GetOrder();

                    // Inventory is looked up by location, LPN and the order's owner.
                    VInventoryQueryDTO inv = GetInv(loc, lpnId, order.OWNER_ID);

                    CheckIsPick(shippingReatedData, inv);
                    UnitOfWorkWrap.ProhibitCommit();

                    // nqty is the pallet quantity still to hand out; every loop pass below draws
                    // it down.
                    var nqty = inv.AVAILABLE_QTY;

                    List<ShippingPickDetailQueryDTO> shippingAllPicks = new List<ShippingPickDetailQueryDTO>();
                    List<ShippingWaveStockupDTO> stockupAllDtoDatas = new List<ShippingWaveStockupDTO>();

                    // Keeps only order lines with open quantity left. The query is lazy, so each
                    // FirstOrDefault below re-evaluates it.
                    var orderDetails = shippingReatedData
                        .GetDetails()
                        .Where(a => (a.ORDER_QTY - a.SHIPPED_QTY - a.PICKED_QTY - a.ALLOCATED_QTY) > 0);

                    // Stockup lines for the pallet's location and SKU, in ascending LINE_ID so
                    // earlier lines are filled first.
                    List<shipping_stockup_detail> stockups = shippingReatedData.GetStockupDetails()
                               .Where(a => a.LOC == inv.LOC && a.SKU_ID == inv.SKU_ID).OrderBy(a => a.LINE_ID).ToList(); ;

                    // If some stockup line reserved this exact LPN, only those lines are used;
                    // otherwise every line for the location and SKU stays.
                    if (stockups.Select(a => a.LPN_ID).Distinct().ToList().Contains(lpnId))
                    {
                        stockups = stockups.Where(a => a.LPN_ID == lpnId).ToList();
                    }

                    AppServiceCommon.Commit(() =>
                    {
                        foreach (var su in stockups)
                        {
                            var dto = AutoMapperTool.Map<shipping_stockup_detail, ShippingWaveStockupDTO>(su);
                            var od = orderDetails.FirstOrDefault(d => d.LINE_ID == su.ORDER_LINE_ID);

                            // Remaining stockup quantity, clamped at zero; e.g. STOCKUP_QTY 10 and
                            // PICKED_QTY 4 give 6.
                            var stockupPickQty = su.STOCKUP_QTY - su.PICKED_QTY > 0 ? su.STOCKUP_QTY - su.PICKED_QTY : 0;

                            if (nqty <= 0)
                            {
                                break;
                            }
                            // A fully picked line is skipped unless it has the highest LINE_ID,
                            // because that last line takes whatever the pallet still holds.
                            if (stockupPickQty == 0 && stockups.Max(x => x.LINE_ID) != su.LINE_ID)
                            {
                                continue;
                            }

                            var pickDetail = AutoMapperTool.Map<shipping_order_detail, ShippingPickDetailQueryDTO>(od);

                            // The pick detail takes the inventory fields and starts with all
                            // quantity counters at zero, so ALLOCATED_QTY alone carries the amount
                            // to pick.
                            pickDetail.Extend(inv);
                            pickDetail.ORDER_STATUS_SC = OrderStatus.New.ToString();
                            pickDetail.ALLOCATED_QTY = 0;
                            pickDetail.PICKED_QTY = 0;
                            pickDetail.SHIPPED_QTY = 0;
                            pickDetail.REVIEWED_QTY = 0;
                            pickDetail.STOCKUP_QTY = 0;

                            // The stockup record gets the smaller of the pallet remainder and the
                            // line's open stockup quantity.
                            dto.PICKED_QTY = nqty >= stockupPickQty ? stockupPickQty.Value : nqty;

                            //实扫出库量大于等于单行待出量
                            if (nqty >= stockupPickQty && stockups.Max(x => x.LINE_ID) != su.LINE_ID)
                            {
                                pickDetail.ALLOCATED_QTY = stockupPickQty.Value;
                                nqty = nqty - stockupPickQty.Value;
                            }
                            else
                            {
                                pickDetail.ALLOCATED_QTY = nqty;
                                nqty = 0;
                            }
                            pickDetail.EDI_SYNC_FLG = "N";
                            // Each pick detail is tied back to its order line and its stockup
                            // line.
                            pickDetail.ORDER_LINE_ID = su.ORDER_LINE_ID.Value;
                            pickDetail.LOC = inv.LOC;
                            pickDetail.LOT = inv.LOT;
                            pickDetail.LPN_ID = inv.LPN_ID;
                            pickDetail.CASE_ID = inv.CASE_ID;
                            pickDetail.STOCKUP_LINE_ID = su.LINE_ID;
                            shippingAllPicks.Add(pickDetail);
                            stockupAllDtoDatas.Add(dto);
                        }

                        stockupProcessor.SetRelatedData(shippingReatedData);
                        // Both processors skip the Pick step and have auto-commit disabled, so
                        // their writes land in the surrounding Commit.
                        allocationProc.SkipStep = OrderOptionStep.Pick;
                        allocationProc.IsUsedNewUpdateOrder = true;
                        allocationProc.DisabledAutoCommit();

                        pickProc.SetRelatedData(shippingReatedData);
                        pickProc.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
                        pickProc.SkipStep = OrderOptionStep.Pick;
                        pickProc.SetIsProcessIgnoreStatus(true);
                        pickProc.IsUsedNewUpdateOrder = true;
                        pickProc.DisabledAutoCommit();

                        // Allocation runs first; its resulting PickDetails, not the input list,
                        // are what the pick processor consumes.
                        allocationProc.SetProcessData(shippingAllPicks);
                        allocationProc.Exceute(order.SHIPPING_ORDER_ID);

                        pickProc.SetStockups(stockupAllDtoDatas);
                        pickProc.SetProcessData(allocationProc.PickDetails);
                        pickProc.Exceute(order.SHIPPING_ORDER_ID);

                        // The picks are attached to an existing load order for this shipping
                        // order, or to a newly created one.
                        var loadOrder = GetOrCreateLoadOrder(loadOrderService, shippingReatedData);

                        var loadOrderDetailDtos = new List<LoadOrderDetailQueryDTO>();
                        // One load order detail is built per pick id the pick processor produced.
                        foreach (var pickId in pickProc.GetPickIds())
                        {
                            loadOrderDetailDtos.Add(new LoadOrderDetailQueryDTO()
                            {
                                SHIPPING_ORDER_ID = id,
                                PICK_ID = pickId
                            });
                        }

                        // Pick details are handed to the load order service before the details are
                        // added.
                        loadOrderService.SetPickDetails(pickProc.PickDetails);
                        loadOrderService.AddLoadOrderDetails(loadOrder, loadOrderDetailDtos, false);

                    }, this);
                }
            }
            catch (Exception e)
            {
                // Every failure, including lock and validation errors, is rethrown as a
                // BusinessException carrying the message passed through C.R.
                throw new BusinessException(C.R(e.Message));
            }
        }
    }
}

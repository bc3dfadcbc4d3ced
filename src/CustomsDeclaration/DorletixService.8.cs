/*
 * Handles custom outbound steps: turning shipped order lines into transfer documents and
 * submitting them to create receipts, allocating and picking stock for an order's lines from one
 * package's inventory, and building display rows for order lines and pick records.
 * GenerateIntransitAndReceipt and AllcationAndPickByOrderID are the entry points; both gather
 * per-order or per-line failures into SyncResult entries instead of stopping.
 * AllcationAndPickByOrderID runs its checks for each line and then hands the line to
 * AllcationAndPick, which runs allocation and then picking under a per-order lock and one database
 * transaction. Quantities shown or compared are read from the LOT_ATTR12 text of pick and
 * inventory rows, with empty values counted as zero. All methods share the injected _repo, _unity
 * and _unitofWork.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using System.Linq.Expressions;

using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.WebManualParam;
using Quantum.Framework.WebApp;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.FunctionService;
using SCM.WMS7.DTO.Export.Other;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 出库转仓、拣货相关接口
    /// </summary>
    public partial class DorletixService : BaseService, IDorletixService, IAppService
    {
        #region  定制接口

        /// <summary>
        /// 根据出库单ID自动创建转仓单
        /// </summary>
        public List<SyncResult> GenerateIntransitAndReceipt(List<string> OrderIds, string OrderType)
        {
            // Resolved once and reused for every order in the loop below.
            var func = _unity.Resolve<OutboundFunction>();
            var infoService = _unity.Resolve<OutboundInfoService>();
            List<SyncResult> returnResults = new List<SyncResult>();
            // Only history lines that are shipped and still flagged "N" for IS_SHIPPING_INTRANSIT
            // are candidates, so requested orders with no such line drop out here.
            List<shipping_detail_history> order_Details = _repo.GetByQuery<shipping_detail_history>(n => OrderIds.Contains(n.SHIPPING_ORDER_ID) && n.ORDER_STATUS_SC == OrderStatus.Shipped && n.IS_SHIPPING_INTRANSIT == "N");
            // Orders are taken from the qualifying lines, not straight from OrderIds.
            List<string> ShippingOrderIds = order_Details.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();

            // Orders without both a destination warehouse ID and GID are skipped without any
            // result entry.
            List<shipping_order> orders = _repo.GetByQuery<shipping_order>(x => ShippingOrderIds.Contains(x.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(x.DEST_WH_ID) && !string.IsNullOrEmpty(x.DEST_WH_GID));
            // UDF rows for all candidate orders are loaded in one query so each order can be
            // flagged without another lookup.
            List<shipping_udf> hpudfs = _repo.GetByIDs<shipping_udf>(x => x.SHIPPING_ORDER_ID, ShippingOrderIds);
            foreach (var Order in orders)
            {

                // The per-order try keeps one order's failure from stopping the rest; each failure
                // becomes a result entry for that order.
                try
                {
                    List<shipping_detail_history> Details = order_Details.Where(x => x.SHIPPING_ORDER_ID == Order.SHIPPING_ORDER_ID).ToList();

                    if (Details.Any())
                    {
                        // On success, OTHER_INFO of the returned result carries the new transfer's
                        // ID, which the checks and the submit below use.
                        SyncResult res = func.SaveShippingIntransit(_unity, _unitofWork, Order, Details);
                        if (res.IS_OK == C.Yes)
                        {
                           

                            try
                            {
                                shipping_udf udf = hpudfs.FirstOrDefault(x => x.SHIPPING_ORDER_ID == Order.SHIPPING_ORDER_ID);
                                if (udf != null)
                                {
                                    // The flag is set on the tracked entity and saved by the
                                    // Commit that follows, not on its own.
                                    udf.SO_UDF30 = "Y";
                                }
                                // After this commit the transfer and the flag stay saved even if
                                // the check or the submit below fails.
                                _unitofWork.Commit();

                                // Reads the transfer back to confirm it was stored; a count of
                                // zero throws, and the catch below turns that into a failure
                                // entry.
                                var ShippingIntransitCount = _repo.GetQueryableByQuery<shipping_intransit>(x => x.INTRANSIT_ID == res.OTHER_INFO).Count();
                                if (ShippingIntransitCount == 0)
                                {
                                    throw new BusinessException(("转仓单" + res.OTHER_INFO + "保存失败。").R());
                                }
                                #region 生成正式转仓单
                                // Only the first result from the submit is looked at; a null or
                                // "No" result is reported as transfer created but receipt
                                // submission failed.
                                res = infoService.SubmitShippingIntransit(res.OTHER_INFO, _whModel, OrderType).FirstOrDefault();
                                if (res == null || res.IS_OK == C.No)
                                {
                                    returnResults.Add(new SyncResult { DATA_ID = Order.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = C.No, ERROR_MSG = Order.SHIPPING_ORDER_ID + "创建转仓单成功,提交生成入库单失败:" + (res == null ? string.Empty : res.ERROR_MSG) });
                                }
                                else
                                {
                                    returnResults.Add(new SyncResult { DATA_ID = Order.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = C.Yes, ERROR_MSG = Order.SHIPPING_ORDER_ID + "创建转仓单与入库单成功," });
                                }
                                #endregion
                            }
                            catch (Exception ex)
                            {
                                returnResults.Add(new SyncResult { DATA_ID = Order.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = C.No, ERROR_MSG = Order.SHIPPING_ORDER_ID + "创建转仓单失败:" + ex.Message });
                                continue;
                            }
                        }
                        else
                        {
                            // Reports the error message that SaveShippingIntransit returned.
                            returnResults.Add(new SyncResult { DATA_ID = Order.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = C.No, ERROR_MSG = "自动创建转仓单失败".R() + ":" + res.ERROR_MSG });
                        }
                    }


                }
                catch (Exception ex)
                {
                    returnResults.Add(new SyncResult { DATA_ID = Order.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = C.No, ERROR_MSG = "自动创建转仓单失败".R() + ":" + ex.Message });
                }


            }
            return returnResults;
        }


        /// <summary>
        /// 根据出库单ID自动分配库存并拣货
        /// </summary>
        public List<SyncResult> AllcationAndPickByOrderID(string shippingOrderID, List<decimal> LineID, string lpn = "", string loc = "", DateTime? productDate = null, string vendorID = "")
        {


            List<SyncResult> returnResults = new List<SyncResult>();
            // An empty or null LineID list means every line of the order; an order with no lines
            // throws here, outside the per-line try, so the caller gets the exception.
            var details = GetShippingOrderDetailList(shippingOrderID, LineID);
            // The package must have stock with a positive available quantity; if none is found the
            // whole call throws before any line is handled.
            var lpnInvInfo = _repo.Get<vinventory>(n => n.LPN_ID == lpn && n.AVAILABLE_QTY > 0);
            if (lpnInvInfo == null)
            {
                throw new Exception("包" + lpn + "拣货失败:没有可用库存!");
            }
            // Existing pick records for the whole order, used to work out how much each line has
            // already picked.
            var alllist = GetShippingPickDetailList(shippingOrderID);
            if (alllist == null)
                alllist = new List<v_shipping_pick_list>();
            var lpninfo = _repo.Get<sku_alias>(d => d.SKU_ID == lpnInvInfo.SKU_ID);
            foreach (var detail in details)
            {
                try
                {

                    // availableToPick is the order quantity minus the LOT_ATTR12 total of the
                    // line's picks, e.g. ORDER_QTY 5000 with picks of 2000 and 1500 leaves 1500.
                    var pickqty = alllist.FindAll(d => d.ORDER_LINE_ID == detail.LINE_ID).Sum(d => string.IsNullOrEmpty(d.LOT_ATTR12) ? 0M : Convert.ToDecimal(d.LOT_ATTR12));
                    var availableToPick = (detail.ORDER_QTY - pickqty);
                    // Need is order minus allocated, picked and shipped, e.g. 10-3-2-0 = 5; if any
                    // of these is null the sum is null and .Value throws, which is recorded as
                    // that line's error.
                    decimal NeedQty = (detail.ORDER_QTY - detail.ALLOCATED_QTY - detail.PICKED_QTY - detail.SHIPPED_QTY).Value;
                    if (NeedQty == 0)
                    {
                        throw new Exception(string.Format("订单行{0}待拣货量为0", detail.LINE_ID));
                    }
                    // The package's SKU must match the line's SKU, so a package only serves lines
                    // of its own item.
                    if (lpnInvInfo.SKU_ID != detail.SKU_ID)
                    {
                        throw new Exception(string.Format("包{0}拣货失败:拣货货品{1}与出库单{2}明细{3}不一致", lpn, lpninfo?.VENDOR_ALIAS1, detail.SHIPPING_ORDER_ID, detail.LINE_ID));
                    }
                    // Candidate stock for the line, narrowed in turn by each filter that was
                    // given; empty filters are skipped.
                    var invList = GetvInvtory(detail);
                    if (!string.IsNullOrEmpty(lpn))
                        invList = invList.FindAll(d => d.LPN_ID == lpn);

                    if (!string.IsNullOrEmpty(loc))
                        invList = invList.FindAll(d => d.LOCATION == loc);

                    // A null or default productDate means no date filter.
                    if (productDate != null && productDate != default(DateTime))
                        invList = invList.FindAll(d => d.PRODUCT_DATE == productDate);

                    if (!string.IsNullOrEmpty(vendorID))
                        invList = invList.FindAll(d => d.VENDOR_ID == vendorID);

                    if (invList.Count == 0)
                    {
                        throw new Exception(string.Format("包{0}拣货失败:{1}不符合出库订单{2}行{3}的需求", lpn, lpninfo?.VENDOR_ALIAS1, detail.SHIPPING_ORDER_ID, detail.LINE_ID));
                    }

                    // Rejects the line when the filtered stock's LOT_ATTR12 total is more than
                    // what is left to pick, e.g. 2000 in stock against 1500 available.
                    decimal codebaordqty = invList.Sum(d => string.IsNullOrEmpty(d.LOT_ATTR12) ? 0M : Convert.ToDecimal(d.LOT_ATTR12));
                    if (availableToPick < codebaordqty)
                    {
                        throw new Exception(string.Format("订单行{0}拣货量大于订单", detail.LINE_ID));
                    }


                    // NeedQty, not the LOT_ATTR12 total, is the quantity passed on for allocation.
                    returnResults.AddRange(AllcationAndPick(shippingOrderID, detail, invList, NeedQty));
                }
                catch (Exception ex)
                {
                    // Failures are logged and recorded without DATA_LINE_ID, and the loop moves on
                    // to the next line.
                    LogEx.LogError(ex);
                    returnResults.Add(new SyncResult { DATA_ID = shippingOrderID, IS_OK = C.No, ERROR_MSG = ex.Message });
                }
            }
            return returnResults;
        }

        /// <summary>
        /// Allocates the line's need (qty) from the given stock and picks what was allocated, in one transaction under the
        /// order's pick lock, as PickForLpn does for a package (the order's status through the processors' own update, as
        /// JALROTORService.AllocationAndPick has it); answers the line's result.
        /// </summary>
        private List<SyncResult> AllcationAndPick(string shippingOrderID, shipping_order_detail detail, List<vinventory> invs, decimal qty)
        {
            var allocateProcessor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor>();
            var pickProcessor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor>();
            // The inventory validity check is turned off before pick details are generated from
            // the supplied stock.
            allocateProcessor.SetIsCheckInvVaild(false);
            // Generates pick details for just this line from the given stock, capped at qty; if
            // none result, the BusinessException reaches the caller's per-line catch.
            var pickDetails = allocateProcessor.GenerateShippingPickDetails(new List<shipping_order_detail> { detail }, invs, qty, false);
            if (!pickDetails.Any())
            {
                throw new BusinessException(string.Format("订单行{0}没有可分配的库存", detail.LINE_ID));
            }
            // The lock is keyed by "Pick" and the order ID and scoped to the current warehouse
            // GID; it is held until the transaction below has finished.
            using (var lockr = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", shippingOrderID))
            {
                lockr.SetWhId(CommonMethod.GetWhGid(_unity));
                lockr.Lock();
                // One related-data cache is registered for the order and given to both processors,
                // so the picker works on the same order data the allocator changed.
                var shippingReatedData = _unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData>();
                shippingReatedData.Register(shippingOrderID);
                allocateProcessor.SetRelatedData(shippingReatedData);
                pickProcessor.SetRelatedData(shippingReatedData);
                pickProcessor.SetOptions(new SCM.WMS7.Service.Common.Processor.ShippingOrderOptions { IsNotReloadDetail = true });
                pickProcessor.SetIsProcessIgnoreStatus(true);
                using (var dbCommitTrans = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        allocateProcessor.SetProcessData(pickDetails);
                        allocateProcessor.Exceute(shippingOrderID);
                        // The picker takes the allocator's resulting PickDetails, so allocation
                        // has to run first.
                        pickProcessor.SetProcessData(allocateProcessor.PickDetails);
                        pickProcessor.Exceute(shippingOrderID);
                        // The unit-of-work changes are flushed inside the explicit transaction, so
                        // the transaction commit makes allocation and picking permanent together.
                        _unitofWork.Commit();
                        dbCommitTrans.Commit();
                    }
                    catch (Exception)
                    {
                        // Pending unit-of-work changes are discarded and the transaction rolled
                        // back, so neither step is kept; the rethrow lets the caller record the
                        // error.
                        this._unitofWork.Reset();
                        dbCommitTrans.Rollback();
                        throw;
                    }
                }
            }
            // The success entry carries the line ID; failures never reach this line because they
            // throw.
            return new List<SyncResult> { new SyncResult { DATA_ID = shippingOrderID, DATA_LINE_ID = detail.LINE_ID.ToString(), IS_OK = C.Yes } };
        }

        /// <summary>
        /// 获取指定出库单所有明细
        /// </summary>
        private List<shipping_order_detail> GetShippingOrderDetailList(string shippingOrderID, List<decimal> LineIDs = null)
        {
            // Throws only when the order has no lines at all; a line filter that matches nothing
            // returns an empty list.
            var details = _repo.GetByQuery<shipping_order_detail>(n => shippingOrderID == n.SHIPPING_ORDER_ID);
            if (details.Count == 0)
            {
                throw new Exception("当前明细不存在!");
            }
            if (LineIDs != null && LineIDs.Count > 0)
            {
                details = details.FindAll(d => LineIDs.Contains(d.LINE_ID));
            }
            return details;

        }

        /// <summary>
        /// 获取指定波次单所有明细
        /// </summary>
        private List<v_shipping_detail_list> GetShippingOrderDetailListByWaveID(string WaveID)
        {
            // Throws when the wave has no lines, naming the wave in the message.
            var details = _repo.GetByQuery<v_shipping_detail_list>(n => WaveID == n.WAVE_ID);
            if (details.Count == 0)
            {
                throw new Exception("波次单" + WaveID + "未找到明细!");
            }

            return details;

        }

        /// <summary>
        /// Builds one display row per order line, with the SKU name taken from the alias list,
        /// PICK_QTY as the line's LOT_ATTR12 total divided by 1000, and PIECE_COUNT as its distinct
        /// LPNs; e.g. two picks of 2000 and 1500 on the same LPN give 3.5 and 1.
        /// </summary>
        public List<Object> GetShippingDetailInfo(string shippingOrderID)
        {

            var details = GetVShippingDetailList(shippingOrderID);
            var pickDetailList = GetShippingPickDetailList(shippingOrderID);
            var skuIDs = details.Select(d => d.SKU_ID).Distinct().ToList();
            var skuAliasList = GetSkuAliasList(skuIDs);
            var rtnList = new List<Object>();
            details.ForEach(d =>
            {
                var detail = new
                {
                    SKU_ID = d.SKU_ID,
                    SKU_NAME = skuAliasList.FirstOrDefault(s => s.SKU_ID == d.SKU_ID)?.VENDOR_ALIAS1,
                    ORDER_QTY = d.ORDER_QTY,
                    ORIGINAL_QTY = d.ORIGINAL_QTY,
                    UOM_ID = d.UOM_ID,
                    LINE_ID = d.LINE_ID,
                    //根据明细的所有拣货信息取总数量，单位吨
                    PICK_QTY = pickDetailList.FindAll(p => p.ORDER_LINE_ID == d.LINE_ID).Sum(p => string.IsNullOrEmpty(p.LOT_ATTR12) ? 0M : Convert.ToDecimal(p.LOT_ATTR12)) / 1000,
                    PIECE_COUNT = pickDetailList.FindAll(p => p.ORDER_LINE_ID == d.LINE_ID).Select(p => p.LPN_ID).Distinct().Count(),
                    SOD_UDF1 = d.SOD_UDF1,
                    SOD_UDF2 = d.SOD_UDF2,
                    SOD_UDF3 = d.SOD_UDF3,
                    SOD_UDF4 = d.SOD_UDF4,
                    SOD_UDF5 = d.SOD_UDF5
                };
                rtnList.Add(detail);
            }
            );
            return rtnList;
        }

        /// <summary>
        /// When both IDs are given, the wave's pick list replaces the order's; when neither is
        /// given, the result is an empty list.
        /// </summary>
        public List<Object> GetPickDetailList(string shippingOrderID, string waveID)
        {
            List<v_shipping_pick_list> pickList = new List<v_shipping_pick_list>();
            if (!string.IsNullOrEmpty(shippingOrderID))
            {
                pickList = GetShippingPickDetailList(shippingOrderID);
            }
            if (!string.IsNullOrEmpty(waveID))
            {
                pickList = GetShippingPickDetailListByWaveID(waveID);
            }
            if (pickList == null || pickList.Count == 0)
            {
                return new List<object>();
            }
            // Rows are ordered newest pick first before they are projected.
            pickList = pickList.OrderByDescending(d => d.PICKED_DATE).ToList();
            var skuIDs = pickList.Select(d => d.SKU_ID).Distinct().ToList();
            var skuAliasList = GetSkuAliasList(skuIDs);

            var rtnList = new List<Object>();
            pickList.ForEach(d =>
            {
                var detail = new
                {
                    SHIPPING_ORDER_ID = d.SHIPPING_ORDER_ID,
                    SKU_NAME = skuAliasList.FirstOrDefault(s => s.SKU_ID == d.SKU_ID)?.VENDOR_ALIAS1,
                    //根据每条明细数量 = 数量（根据批次号属性取得）/1000
                    PIECE_QTY = (string.IsNullOrEmpty(d.LOT_ATTR12) ? 0M : Convert.ToDecimal(d.LOT_ATTR12)) / 1000,
                    //LPN是包号
                    LPN = d.LPN_ID,
                    PICK_ID = d.PICK_ID
                };
                rtnList.Add(detail);
            }
            );
            return rtnList;
        }

        /// <summary>
        /// Pick records for one order; returns the repository result as is, which callers check for
        /// null.
        /// </summary>
        public List<v_shipping_pick_list> GetShippingPickDetailList(string shippingOrderID)
        {
            return _repo.GetByQuery<v_shipping_pick_list>(n => shippingOrderID == n.SHIPPING_ORDER_ID);

        }

        /// <summary>
        /// Pick records for every order in one wave.
        /// </summary>
        public List<v_shipping_pick_list> GetShippingPickDetailListByWaveID(string waveID)
        {
            return _repo.GetByQuery<v_shipping_pick_list>(n => waveID == n.WAVE_ID);

        }

        /// <summary>
        /// Alias rows whose SKU_ID is in the given list; used above to look up VENDOR_ALIAS1 as the
        /// SKU name.
        /// </summary>
        public List<sku_alias> GetSkuAliasList(List<string> skuIDs)
        {
            return _repo.GetByQuery<sku_alias>(n => skuIDs.Contains(n.SKU_ID));

        }

        /// <summary>
        /// Order lines from the detail view, used for the display rows; unlike
        /// GetShippingOrderDetailList this does not throw when nothing is found.
        /// </summary>
        public List<v_shipping_detail_list> GetVShippingDetailList(string shippingOrderID)
        {
            return _repo.GetByQuery<v_shipping_detail_list>(n => shippingOrderID == n.SHIPPING_ORDER_ID);

        }
        #endregion
    }
}

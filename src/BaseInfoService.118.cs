/*
 * Turns a requested pick quantity for a case into pick records for one or more shipping-order
 * stockup lines. Pallet-class SKUs put the whole quantity on one order line. Other SKUs spread it
 * over the lines' pending quantities and take the target LPN from the case's LPN detail. Inside
 * one database transaction, each shipping order's lines are allocated, picked and stocked up with
 * shared processor objects, and then the order totals and status are updated. After the commit,
 * each picked line is written back to the LPN detail.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Applications.MetaModels.Utilitys;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseModel;
using Quantum.FrameWorkCore.ControllerHelper;
using Quantum.FrameWorkCore.DapperEx;
using Quantum.FrameWorkCore.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.SortModel;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.Request;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;

using SCM.WMS7.DTO.VAS;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using Qm = Quantum.Applications.MetaModels;

namespace SCM.WMS7.Service
{
    /// <summary> 基础信息服务层  </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 检查LPN并执行拣货
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <param name="caseIds"></param>
        /// <param name="stockups"></param>
        /// <param name="qty"></param>
        /// <param name="IsPalletPick"></param>
        /// <param name="pudf1"></param>
        /// <param name="pudf2"></param>
        /// <returns></returns>
        public string ShippingOrderStockupPick(List<string> shippingOrderIds, string caseIds, List<ShippingWaveStockupDTO> stockups,
            decimal qty, bool IsPalletPick, string pudf1 = null, string pudf2 = null)
        {
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            // Owner and SKU come from the first stockup only, so stockups must not be empty, and
            // every line is treated as that same owner and SKU.
            var lpnServeice = new { ownerIds = stockups[0].OWNER_ID, skuid = stockups[0].SKU_ID };
            var lpnDetailSrvice = this.unity.Resolve<IInvLpnDetailService>();
            // This case check runs before the quantity check below, so a non-positive qty still
            // costs the lpn_detail query and can fail here first.
            CheckCaseLpnDetailValidQty(caseIds, qty);
            var stockupProcessor = unity.Resolve<StockupProcessor>();
            var allocationProcessor = unity.Resolve<AllocationProcessor>();
            var pickProcessor = unity.Resolve<PickProcessor>();
            string toLpn = "N/A";
            var sku = crudRepository.Get<SCM.WMS7.Model.Models.sku>(s => s.OWNER_ID == lpnServeice.ownerIds && s.SKU_ID == lpnServeice.skuid);
            if (qty <= 0)
            {
                throw new BusinessException(C.R("PICKED_QTY") + "必须大于0");
            }
            bool isPallet = false;
            // The SKU counts as a pallet only when SKU_CLASS_ID, trimmed and upper-cased, equals
            // PALLET; a missing SKU falls to the case/LPN path.
            if (sku != null && !string.IsNullOrWhiteSpace(sku.SKU_CLASS_ID) &&
                sku.SKU_CLASS_ID.Trim().ToUpper() == "PALLET")
            {
                isPallet = true;
                decimal ptStockQty = qty;
                foreach (var stockup in stockups)
                {
                    var searchConditionModel = new
                    {
                        asbl = lpnServeice,
                        orderId = stockup.SHIPPING_ORDER_ID,
                        lineid = stockup.ORDER_LINE_ID
                    };
                    var detail = crudRepository.Get<shipping_order_detail>(s =>
                        s.SHIPPING_ORDER_ID == searchConditionModel.orderId && s.LINE_ID == searchConditionModel.lineid && s.SKU_ID == searchConditionModel.asbl.skuid);
                    // Only the first matching line gets the full qty, because ptStockQty is zeroed
                    // right after. Later matches get 0 and are filtered out. Lines with no detail,
                    // or whose ORDER_QTY equals qty, keep their incoming PICKED_QTY.
                    if (detail != null && detail.ORDER_QTY != qty)
                    {
                        stockup.PICKED_QTY = ptStockQty;
                        UpdatePalletSkuShippingOrderDetail(crudRepository, searchConditionModel.orderId, searchConditionModel.lineid.GetValueOrDefault(), searchConditionModel.asbl.skuid, stockup.PICKED_QTY.GetValueOrDefault());
                        ptStockQty = 0;
                    }
                }
                stockups = stockups.Where(s => s.PICKED_QTY > 0).ToList();
            }
            else
            {
                var lpnDetailList = lpnDetailSrvice.GetLpnDetailListByCaseId(new List<string>()
                    {caseIds});
                if (!lpnDetailList.IsEmpty())
                {
                    // Only the first LPN detail row's TO_LPN_ID is used. It may be null, which
                    // later skips stamping PICK_UDF3; pallet picks keep "N/A".
                    toLpn = lpnDetailList.FirstOrDefault().TO_LPN_ID;
                }
            }

            if (!isPallet)
            {
                decimal ptStockQty = qty;
                // Fills lines in order up to each line's pending PICKED_QTY. Example: qty 7 over
                // pending 5, 4, 3 gives 5, 2, 0, since 7 > 5 leaves 2, then 2 <= 4 takes 2 and
                // ends the fill.
                foreach (var stockup in stockups)
                {
                    if (ptStockQty > 0)
                    {
                        if (ptStockQty <= stockup.PICKED_QTY)
                        {
                            stockup.PICKED_QTY = ptStockQty;
                            ptStockQty = 0;
                        }
                        else
                        {
                            ptStockQty -= stockup.PICKED_QTY ?? 0;
                        }
                    }
                    else
                    {
                        stockup.PICKED_QTY = 0;
                    }
                }

                var totalPickedQty = stockups.Sum(s => s.PICKED_QTY);
                // A remainder means qty exceeded the total pending on all lines; e.g. qty 10 over
                // 5 and 4 leaves 1 and is rejected.
                if (ptStockQty > 0)
                {
                    throw new BusinessException(C.R($"剩余待拣量:{totalPickedQty},拣货数量:{qty},大于待拣量:{ptStockQty} 不允许拣货"));
                }
            }

            stockups = stockups.Where(s => s.PICKED_QTY > 0).ToList();

            var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                var pickDetails = new List<SCM.WMS7.Model.Models.shipping_pick_detail>();

                // One pass per shipping order, summing allocated and picked quantities over its
                // lines so the order-level updates below run once per order.
                foreach (var stockup in stockups.GroupBy(n => n.SHIPPING_ORDER_ID))
                {
                    decimal pickAllocationQty = 0;
                    decimal pickReceiptQty = 0;
                    var receiptPickDetails = new List<shipping_pick_detail>();
                    foreach (var stockupDetail in stockup.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID }))
                    {
                        var theout_ = stockupDetail.ToList();
                        // The processors are shared across lines and orders, so each line must
                        // reset them with SetProcessData before use; a missing order line aborts
                        // the whole transaction.
                        allocationProcessor.SetProcessData(stockupDetail.Key.SHIPPING_ORDER_ID, stockupDetail.Key.ORDER_LINE_ID.GetValueOrDefault());
                        if (allocationProcessor.Detail == null)
                        {
                            throw new BusinessException(C.R("VAS_000007"));
                        }

                        stockupProcessor.SetProcessData(allocationProcessor.Detail);
                        //按托盘编号生成拣货单
                        var pudetials = stockupProcessor.GeneratePickDetail(theout_, false, true, false);
                        // pudf1 and pudf2 are applied only when a target LPN exists, and only when
                        // they are non-empty, so blank values never overwrite existing UDFs.
                        if (!string.IsNullOrEmpty(toLpn))
                        {
                            foreach (var pudetial in pudetials)
                            {
                                pudetial.PICK_UDF3 = toLpn;
                                if (!string.IsNullOrEmpty(pudf1))
                                    pudetial.PICK_UDF1 = pudf1;

                                if (!string.IsNullOrEmpty(pudf2))
                                    pudetial.PICK_UDF2 = pudf2;
                            }
                        }

                        // Clears any inventory restriction left from a previous line before
                        // allocating the generated pick details.
                        allocationProcessor.SetInventoryRestrict(null);


                        //按托盘编号分配
                        allocationProcessor.ManualExceute(pudetials);
                        pickAllocationQty += allocationProcessor.PickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();

                        #region 备货


                        //创建备货单
                        pickProcessor.IgnoreStatus();
                        // Pick records are built from the allocation result, so allocation must
                        // run first on this line.
                        pickProcessor.SetProcessData(allocationProcessor.Detail);
                        pickProcessor.HasStockup = false;
                        pickProcessor.ManualExceute(allocationProcessor.PickDetails, false);
                        receiptPickDetails.AddRange(pickProcessor.PickDetails);
                        var ptReceive = pickProcessor.PickDetails.Sum(s => s.PICKED_QTY).GetValueOrDefault();
                        pickReceiptQty += ptReceive;
                        //执行拣货
                        stockupProcessor.SetProcessData(pickProcessor.Detail);
                        stockupProcessor.SetStockup(theout_);
                        stockupProcessor.Exceute(ptReceive);
                        // Clears cached inventory so the next line reads fresh stock rather than
                        // values from before this line's changes.
                        stockupProcessor.ClearInventoryCache();

                        #endregion
                    }


                    // Each processor builds a SQL string while updating order info, and it is run
                    // raw only when non-empty.
                    allocationProcessor.UpdateOrderInfo(pickAllocationQty);
                    if (!string.IsNullOrEmpty(allocationProcessor.ExecSqlStr))
                        _unitofWork.DataContext.Database.ExecuteSqlRaw(allocationProcessor.ExecSqlStr);

                    // Pick totals are updated only when something was picked; allocation totals
                    // are updated even at zero.
                    if (pickReceiptQty > 0)
                    {
                        pickProcessor.UpdateOrderInfo(pickReceiptQty);
                        if (!string.IsNullOrEmpty(pickProcessor.ExecSqlStr))
                            _unitofWork.DataContext.Database.ExecuteSqlRaw(pickProcessor.ExecSqlStr);
                    }

                    if (receiptPickDetails.Any())
                    {
                        _unitofWork.DataContext.shipping_pick_detail.AddRange(receiptPickDetails);
                    }

                    // The commit saves pick details and totals before UpdateOrderStatus runs. The
                    // shipping operations it produces are saved by the second commit. Both commits
                    // are still inside the outer transaction.
                    _unitofWork.Commit();

                    allocationProcessor.UpdateOrderStatus();

                    if (allocationProcessor.ShppingOperations != null && allocationProcessor.ShppingOperations.Any())
                        _unitofWork.DataContext.shipping_operation.AddRange(allocationProcessor.ShppingOperations);

                    _unitofWork.Commit();


                    pickDetails.AddRange(receiptPickDetails);
                }

                _unitofWork.Commit();
                transaction.Commit();
                //在commit之后调用
                foreach (var s in stockups)
                {
                    // These LPN updates run after the transaction has committed, so a failure here
                    // does not undo the picks already saved.
                    lpnDetailSrvice.UpdateLpnDetailShippOrderId(toLpn, s.SHIPPING_ORDER_ID,
                        s.PICKED_QTY.GetValueOrDefault(), IsPalletPick, unity);
                }


            }
            catch (Exception ex)
            {
                // Any failure in allocation, picking or saving rolls back every order processed in
                // this call, not just the failing one.
                transaction.Rollback();
                throw ex;
            }
            finally
            {
                transaction?.Dispose();
            }

            // An empty string is returned on success; errors are reported only by exceptions.
            return "";
        }

        /// <summary>
        /// Checks the quantity against the LPN detail of the case: when the case (TO_CASE_ID) has LPN
        /// detail rows, qty may not exceed their total QTY.
        /// </summary>
        private void CheckCaseLpnDetailValidQty(string caseId, decimal qty)
        {
            var details = unity.Resolve<CrudRepositoryBase>().GetByQuery<lpn_detail>(s => s.TO_CASE_ID == caseId);
            // Null QTY counts as 0. Example: rows of 3 and null give caseQty 3, so qty 4 is
            // rejected.
            var caseQty = details.Sum(s => s.QTY ?? 0);
            // A case with no LPN detail rows skips the check entirely, whatever the qty.
            if (details.Count > 0 && qty > caseQty)
            {
                throw new BusinessException(C.R("PICKED_QTY") + $":{qty} > {caseId}:{caseQty}");
            }
        }
    }
}

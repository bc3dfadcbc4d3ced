/*
 * Records a manual outbound pick against a shipping order. It loads the order and its detail
 * lines, then loads available stock at the given location for an LPN or a case, and requires that
 * stock to hold exactly one SKU. The requested quantity is spread over that SKU's detail lines in
 * order, running the allocation processor and then the pick processor for each line. All of this
 * happens inside one ReadCommitted database transaction, and any failure is logged, rolled back
 * and rethrown as a BusinessException. The returned string is always empty.
 */
using System.Linq;
using Quantum.Framework.WebUI.Ext;
using Quantum.Framework.WebUI;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebApiX;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Ext;
using Quantum.FrameWorkCore.WebUI.Model;
using SCM.WMS7.Service.Common.ApplicationSettingService;
using System;
using SCM.Contract.LogA;
using Quantum.Applications.LogA.Model;
using Quantum.Applications.LogA;
using SCM.WMS7.Service.ConfigrationManage.UserInfoService.Model;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.Framework.Infrastructure;
using Quantum.Framework;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 申通报关
    /// </summary>
    public partial class JALROTORService : BaseService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        #region find_out(取用)
        /// <summary>
        /// 出库拣货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="loc"></param>
        /// <param name="lpnId"></param>
        /// <param name="caseId"></param>
        /// <param name="pickNum"></param>
        /// <returns></returns>
        public string ShippingOrderPick(string shippingOrderId, string loc, string lpnId, string caseId, decimal pickNum)
        {
            var result = string.Empty;
            var shippingOrder = _repo.GetByQuery<shipping_order>(x => x.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();
            if (shippingOrder == null) throw new BusinessException(C.R("未找到出库订单"));
            var shippingOrderDetails = _repo.GetByQuery<shipping_order_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId);
            if (!shippingOrderDetails.Any()) throw new BusinessException(C.R("未找到出库明细"));

            #region 库存明细

            // If both lpnId and caseId are given, the case query runs second and replaces the LPN
            // result. If neither is given, the list stays empty and the method throws below.
            var stocks = new List<vinventory>();
            if (!string.IsNullOrEmpty(lpnId))
            {
                stocks = _repo.GetByQuery<vinventory>(x => x.LOC == loc && x.LPN_ID == lpnId && x.AVAILABLE_QTY > 0).ToList();
            }
            if (!string.IsNullOrEmpty(caseId))
            {
                stocks = _repo.GetByQuery<vinventory>(x => x.LOC == loc && x.CASE_ID == caseId && x.AVAILABLE_QTY > 0).ToList();
            }
            // Stock must resolve to a single SKU. The error message starts with the case label
            // when lpnId is empty, and with "LPN" otherwise.
            var skus = stocks.Select(a => a.SKU_ID).Distinct().ToList();
            if (!stocks.Any()) throw new BusinessException(C.R("没有可用库存，请重试！"));
            if (skus.Count() > 1) throw new BusinessException(C.R((string.IsNullOrEmpty(lpnId) ? "箱号" : "LPN") + "存在多个货品代码，无法拣货，请重试！"));
            var skuid = skus.FirstOrDefault();
            #endregion

            #region 出库任务明细

            //##可用库存需要按照这个条件过滤分配
            shippingOrderDetails = shippingOrderDetails.Where(x => x.SKU_ID == skuid).ToList();
            // Open quantity for the SKU is order minus allocated, picked and shipped, summed over
            // the lines. For example, order 10, allocated 2, picked 3 and shipped 0 leave 5 open,
            // so a pickNum of 6 is rejected.
            var toPickInit = shippingOrderDetails.Sum(a => a.ORDER_QTY) - shippingOrderDetails.Sum(a => a.ALLOCATED_QTY) - shippingOrderDetails.Sum(a => a.PICKED_QTY) - shippingOrderDetails.Sum(a => a.SHIPPED_QTY);
            // With no matching lines every sum is zero, so the first condition already throws
            // before the emptiness check matters.
            if (toPickInit == decimal.Zero || !shippingOrderDetails.Any())
            {
                throw new BusinessException(C.R("该货品暂无拣货任务！"));
            }
            if (pickNum > toPickInit) throw new BusinessException(C.R("拣货数量大于该货品待拣量，拣货失败！"));

            #endregion

            // Both processors are resolved once and reused for every detail line in the loop.
            var ALLOCATE_PROCESSOR = _unity.Resolve<AllocationProcessor>();
            var PICK_PROCESSOR = _unity.Resolve<PickProcessor>();
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    foreach (var detail in shippingOrderDetails)
                    {
                        // The loop fills lines greedily and skips lines with nothing open. For
                        // example, pickNum 7 over lines with 4 and 5 open allocates 4, then 3, and
                        // the next pass breaks.
                        if (pickNum <= decimal.Zero) break;
                        decimal allocatedQty = 0;
                        var toPick = detail.ORDER_QTY - detail.ALLOCATED_QTY - detail.PICKED_QTY - detail.SHIPPED_QTY;
                        if (toPick <= decimal.Zero) continue;
                        if (pickNum > toPick)
                        {
                            pickNum -= toPick.Value;
                            allocatedQty = toPick.Value;
                        }
                        else
                        {
                            allocatedQty = pickNum;
                            pickNum = 0;
                        }
                        // The detail always takes the scanned location, but takes the LPN or case
                        // id only when one was supplied, before it is handed to the processors.
                        detail.LOC = loc;
                        detail.LPN_ID = string.IsNullOrEmpty(lpnId) ? detail.LPN_ID : lpnId;
                        detail.CASE_ID = string.IsNullOrEmpty(caseId) ? detail.CASE_ID : caseId;
                        // Allocation runs before picking because the pick step consumes
                        // ALLOCATE_PROCESSOR.PickDetails produced by the preceding Exceute call.
                        ALLOCATE_PROCESSOR.IgnoreStatus();
                        ALLOCATE_PROCESSOR.SetAllocatedQty(allocatedQty);
                        ALLOCATE_PROCESSOR.SetLastAllocate(true);
                        ALLOCATE_PROCESSOR.SetProcessData(detail, true, true, isLastAllocate: true);
                        ALLOCATE_PROCESSOR.Exceute();
                        PICK_PROCESSOR.IgnoreStatus();
                        PICK_PROCESSOR.SetProcessData(detail, true, true);
                        PICK_PROCESSOR.ManualExceute(ALLOCATE_PROCESSOR.PickDetails);

                    }
                    // The unit of work is committed first and the database transaction second, and
                    // only after every line has been processed without an exception.
                    this._unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    ex.LogError();
                    // A failure during reset or rollback is only logged at debug level, so the
                    // original exception's message is still the one rethrown. The wrapping
                    // BusinessException does not carry the original stack.
                    try
                    {
                        _unitofWork.Reset();
                        transaction.Rollback();
                    }
                    catch (Exception re)
                    {
                        LogEx.LogDebug(re.Message);
                    }
                    throw new BusinessException(ex.Message);
                }
            }
            return result;
        }
        #endregion

    } //end class

}

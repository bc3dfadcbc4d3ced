/*
 * Posts shipment for order lines whose UDF23 is "S" by running each line through allocation,
 * picking and shipping in turn, then links previously shipped serial records to the resulting
 * shipment history rows. ShippingAfterFlag handles each order in its own database transaction and
 * returns a success or failure result per order. The allocation, pick and shipping processors are
 * reused across orders and are reset before each one. AfterFlagProcessSerial is called once per
 * shipped line, with the history rows that shipping step produced. Affected waves get their status
 * refreshed after all orders are processed.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension.Sql;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Sql;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Models.CustomClass;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Attributes;
using SCM.WMS7.DTO.DataTransfer.MobileDevicce;
using SCM.WMS7.DTO.DataTransfer.Search;
using SCM.WMS7.DTO.DataTransfer.Shipping;
using SCM.WMS7.DTO.DataTransfer.ShippingConveyor;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.General;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.MiddleDataDao;
using SCM.WMS7.Service.MobileService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonySIHService : BaseService, ISonySIHService
    {
        /// <summary>
        /// Returns one SyncResult per order that has qualifying lines, with IS_OK "Y" or "N".
        /// Orders with no qualifying lines get no result.
        /// </summary>
        public List<SyncResult> ShippingAfterFlag(List<string> orderIds)
        {
            List<SyncResult> res = new List<SyncResult>(); 



            // Only lines flagged "S" in UDF23 are selected, and only if UDF24 is empty or "N".
            // UDF24 is set to "Y" while an order is in progress, so those lines are left out of a
            // concurrent run.
            var details = _repo.GetByQuery<v_shipping_detail_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.SOD_UDF23 == "S" && (string.IsNullOrEmpty(n.SOD_UDF24) || n.SOD_UDF24 == "N"));
            var outboundPross = _unity.Resolve<AllocationProcessor>();
            var pickProcess = _unity.Resolve<PickProcessor>();
            var shippingProcess = _unity.Resolve<ShippingProcessor>();
            var detailSerialService = _unity.Resolve<ShippingSerialService>();
            ShippingOrderOptions options = new ShippingOrderOptions()
            {
                IsNotReloadDetail = false,
            };
            // Serial rows already shipped for these orders are loaded once, up front. Each line
            // later receives its own slice of them.
            var hisories = _repo.GetByQuery<shipping_serial_detail_history>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.Shipped, true, false);


            // Each order's wave is taken from its first line. These wave ids drive the wave status
            // refresh at the end.
            var dataSources = details.GroupBy(g => g.SHIPPING_ORDER_ID).Select(s => (SHIPPING_ORDER_ID: s.Key, WAVE_ID: s.First().WAVE_ID)).ToList();

            foreach (var order in dataSources)
            {
                var task = details.Where(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).ToList();
                if (!task.Any())
                    continue;
                var szxys = task.Select(s => s.LINE_ID);
                // The line ids are built into the SQL text, while the order id is passed as
                // parameter {0}. This "Y" marker is committed before the transaction starts, so a
                // rollback does not undo it; the catch block resets it explicitly.
                string sqlxy = $"UPDATE SHIPPING_DETAIL_UDF SET SOD_UDF24='Y' WHERE SHIPPING_ORDER_ID = {{0}} AND LINE_ID IN ({string.Join(",", szxys.ToArray())})";
                _unitofWork.DataContext.Database.ExecuteSqlRaw(sqlxy, order.SHIPPING_ORDER_ID);
                _unitofWork.Commit();
                // The SQL run through this DataContext's Database inside the block belongs to
                // tran, so a failure rolls back that order's raw updates.
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        decimal a_qty, p_qty, s_qty;
                        a_qty = p_qty = s_qty = 0;
                        // The processors carry state from the previous order and must be reset
                        // before each order. a_qty, p_qty and s_qty accumulate over all lines of
                        // the order and are applied once in UpdateOrderInfo.
                        outboundPross.ResetDetailInfo();
                        pickProcess.ResetDetailInfo();
                        shippingProcess.ResetDetailInfo();
                        var pickDetail = new List<shipping_pick_detail>();
                        foreach (var data in task)
                        {
                            // If UDF25 does not parse, hy_qty becomes 0. GetDecReduce with
                            // SHIPPED_QTY then gives the quantity to post, and a line whose result
                            // is not positive is skipped.
                            var hpyq=  decimal.TryParse(data.SOD_UDF25,out decimal hy_qty);
                            hy_qty = CommonMethod.GetDecReduce(hy_qty,data.SHIPPED_QTY);
                            if (hy_qty <= 0)
                                continue;
                            //再扣减订单
                            outboundPross.SetProcessData(data.SHIPPING_ORDER_ID, data.LINE_ID);
                            if (outboundPross.Detail == null)
                                throw new BusinessException(C.R("数据不存在或已删除"));
                            outboundPross.SetAllocatedQty(hy_qty);
                            outboundPross.SetOptions(options);
                            // The first allocation attempt uses the full UDF1 value as the lot
                            // attribute and is not marked as the last allocation.
                            data.LOT_ATTR01 = data.SOD_UDF1;
                            outboundPross.SetAssingData(data);
                            outboundPross.SetLastAllocate(false);
                            outboundPross.Exceute();
                            // If nothing was allocated with the full UDF1 value, allocation runs
                            // again as the last attempt, with the value's final character removed.
                            // For example, "ABC1" becomes "ABC".
                            if (!string.IsNullOrEmpty(data.SOD_UDF1) && (outboundPross.PickDetails == null || !outboundPross.PickDetails.Any()))
                            {
                                data.LOT_ATTR01 = data.SOD_UDF1.Substring(0, data.SOD_UDF1.Length - 1);
                                outboundPross.SetAssingData(data);
                                outboundPross.SetLastAllocate(true);
                                outboundPross.Exceute();
                            }
                            else
                                outboundPross.SetLastAllocate(true);
                            //获取本次的新增的
                            a_qty += outboundPross.PickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();

                            // The pick step runs manually on exactly the pick details allocation
                            // just produced. The picks are collected and added to the context only
                            // after all lines of the order are done.
                            pickProcess.IgnoreStatus();
                            pickProcess.SetProcessData(outboundPross.Detail);
                            pickProcess.HasStockup = false;
                            pickProcess.SetOptions(options);
                            pickProcess.ManualExceute(outboundPross.PickDetails);
                            pickDetail.AddRange(pickProcess.PickDetails);

                            p_qty += pickProcess.PickDetails.Sum(s => s.PICKED_QTY).GetValueOrDefault();

                            // Shipping consumes the pick details from this line. Its history rows
                            // feed both s_qty and the serial linking below.
                            shippingProcess.IgnoreStatus();
                            shippingProcess.SetOptions(options);
                            shippingProcess.SetProcessData(outboundPross.Detail);
                            shippingProcess.SetPara(null, false, true, true);
                            shippingProcess.Exceute(pickProcess.PickDetails);

                            s_qty += shippingProcess.Histoies.Sum(s => s.SHIPPED_QTY).GetValueOrDefault();
                            // The history list is copied into a new list before SaveWholeOrder
                            // runs, and that copy is what the serial linking receives.
                            var temp_hi = new List<shipping_detail_history>(shippingProcess.Histoies);
                            shippingProcess.SaveWholeOrder(false);
                            AfterFlagProcessSerial(temp_hi, hisories.Where(n => n.SHIPPING_ORDER_ID == data.SHIPPING_ORDER_ID && n.LINE_ID == data.LINE_ID).ToList());

                        }
                        // The order-level updates run only when something was allocated. Pick and
                        // ship totals are applied inside this block, each only when positive.
                        if (a_qty > 0)
                        {
                            outboundPross.UpdateOrderInfo(a_qty);
                            if (!string.IsNullOrEmpty(outboundPross.ExecSqlStr))
                            {
                                _unitofWork.DataContext.Database.ExecuteSqlRaw(outboundPross.ExecSqlStr);
                            }
                            if (p_qty > 0)
                            {
                                pickProcess.UpdateOrderInfo(p_qty);
                                if (!string.IsNullOrEmpty(pickProcess.ExecSqlStr))
                                {
                                    _unitofWork.DataContext.Database.ExecuteSqlRaw(pickProcess.ExecSqlStr);
                                }
                            }
                            if (pickDetail.Any())
                                _unitofWork.DataContext.shipping_pick_detail.AddRange(pickDetail);
                            if (s_qty > 0)
                            {
                                shippingProcess.UpdateOrderInfo(s_qty);
                                if (!string.IsNullOrEmpty(shippingProcess.ExecSqlStr))
                                {
                                    _unitofWork.DataContext.Database.ExecuteSqlRaw(shippingProcess.ExecSqlStr);
                                }
                            }

                            _unitofWork.Commit();
                            // Shipping operations are added after the first commit and saved by
                            // the second commit, together with the order status update.
                            if (shippingProcess.ShppingOperations != null && shippingProcess.ShppingOperations.Any())
                            {
                                _unitofWork.DataContext.shipping_operation.AddRange(shippingProcess.ShppingOperations);
                            }
                            //将运输单、出货订单状态更新
                            shippingProcess.UpdateOrderStatus();
                            _unitofWork.Commit();
                        }
                        // On success the lines are returned to "N". Lines already fully shipped
                        // are then skipped on later runs by the quantity check rather than by the
                        // flag.
                        _unitofWork.DataContext.Database.ExecuteSqlRaw($"UPDATE SHIPPING_DETAIL_UDF SET SOD_UDF24='N' WHERE SHIPPING_ORDER_ID = {{0}} AND LINE_ID IN ({string.Join(",", szxys.ToArray())})", order.SHIPPING_ORDER_ID);                        _unitofWork.Commit();
                        tran.Commit();
                        res.Add(new SyncResult { IS_OK = "Y", DATA_ID = order.SHIPPING_ORDER_ID });

                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Pending context changes are discarded before the rollback. This
                            // keeps the "N" reset from saving half-built entities from the failed
                            // order.
                            _unitofWork.Reset();
                            tran.Rollback();
                            _unitofWork.DataContext.Database.ExecuteSqlRaw($"UPDATE SHIPPING_DETAIL_UDF SET SOD_UDF24='N' WHERE SHIPPING_ORDER_ID = {{0}} AND LINE_ID IN ({string.Join(",", szxys.ToArray())})", order.SHIPPING_ORDER_ID);
                            _unitofWork.Commit();
                        }
                        catch (Exception ex1)
                        {
                            // A failure while cleaning up is only logged. The original exception
                            // message is still what gets reported for the order.
                            LogEx.LogDebug(ex1.Message);
                        }
                        // A failed order does not stop the loop; the remaining orders are still
                        // processed.
                        res.Add(new SyncResult { IS_OK = "N", DATA_ID = order.SHIPPING_ORDER_ID,ERROR_MSG= ex.Message});
                    }
                }
            }


            try
            {
                var repo = _unity.Resolve<CrudRepositoryBase>();
                var wrtp = _unity.Resolve<OutboundCommonMethod>();
                // Each distinct non-empty wave is refreshed once, even if several orders share it.
                // An exception here propagates to the caller, and the results gathered so far are
                // not returned.
                foreach (var task_id in dataSources.Where(n =>!string.IsNullOrEmpty(n.WAVE_ID)).Select(n => n.WAVE_ID).Distinct().ToList())
                {
                    wrtp.UpdateWaveStatus("", task_id, _whModel , _unity);
                }         
            }
            catch (Exception)
            {
                throw;
            }
            return res;
        }
        /// <summary>
        /// Assigns serial rows to history rows in list order. Each history takes the next
        /// SHIPPED_QTY serial rows that have no SDH_GUID yet.
        /// </summary>
        private void AfterFlagProcessSerial(List<shipping_detail_history> histoies, List<shipping_serial_detail_history> serialHistories)
        {
            List<shipping_serial_detail_history> target_histories;
            //serialHistories需要遵循顺序组装的方式
            foreach (var history in histoies)
            {
                // Convert.ToInt32 rounds SHIPPED_QTY to the nearest integer. For example,
                // histories shipping 2 and 1 against serials s1, s2, s3 give s1 and s2 to the
                // first history and s3 to the second, because the first pass fills SDH_GUID on s1
                // and s2.
                target_histories = serialHistories.Where(n => string.IsNullOrEmpty(n.SDH_GUID)).Take(Convert.ToInt32(history.SHIPPED_QTY)).ToList();
                if (target_histories.Any())
                {
                    //将数据赋值给串码
                    foreach (var item in target_histories)
                    {
                        // The mapping overwrites the serial row with the history's fields, so its
                        // original creator and creation date are saved first and put back
                        // afterwards.
                        var CREATED_BY = item.CREATED_BY;
                        var CREATED_DATE = item.CREATED_DATE;
                        WmsAutoMapper.Mapper.Map<shipping_detail_history, shipping_serial_detail_history>(history, item);
                        item.CREATED_BY = CREATED_BY;
                        item.CREATED_DATE = CREATED_DATE;
                        // Setting SDH_GUID links the serial row to its history row and excludes it
                        // from the selection for the next history.
                        item.SDH_GUID = history.SHIPPING_HISTORY_ID;
                        item.ConvertNULL(true);
                        item.AutoFillModelData(_unity);
                    }
                    //serialHistories的创建人创建时间需要转移到历史表
                    history.CREATED_BY = target_histories.First().CREATED_BY; history.CREATED_DATE = target_histories.First().CREATED_DATE;

                }
            }
        }

    }
}

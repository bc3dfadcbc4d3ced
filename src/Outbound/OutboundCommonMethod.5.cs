/*
 * Recomputes the per-step progress rows of an outbound shipping order (status New, Processing or
 * Complete, with begin and end times) from the order's current state, then rebuilds the process
 * header's ORDER_OPERATION_FLOW from those rows. The first UpdateShippingOrderProcess loads any
 * rows it was not given. It derives the stockup step from detail quantities and every other step
 * from GetShippingOrderStatus, then stamps the changed rows through CheckProcessList. It may also
 * move the order status back, start automatic whole-package packing and write an operation log.
 * The other two overloads work over a CacheShippingOrderRelatedData: one wraps a single order, and
 * optionally its lines, in such a cache and passes it to the other, which applies the same status
 * mapping to the selected steps and uses ProcessStockupStatus for the stockup step. All of them
 * change the entities they work on in place.
 */
using Autofac;
using Newtonsoft.Json;
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.API;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.Cached.Provider;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using System.Linq.Expressions;
using SCM.Contract.WMS7.IService.Outbound;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Outbound;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.ExcelCommon;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundCommonMethod : BaseService
    {
        /// <summary>
        /// Returns an empty string on success, or else the message of any exception raised inside,
        /// so callers must check the result rather than catch. Null arguments are loaded by order
        /// id. An oldstatus greater than orderstatus marks a move back to an earlier step.
        /// IsForward turns off the next-step handling after completion and picks which of two
        /// phrases goes into the log.
        /// </summary>
        public string UpdateShippingOrderProcess(string shippingorderid, shipping_order shippingOrdermModel, int oldstatus, int orderstatus, int operationstatus, IWmsWorkContext unity, bool IsForward = false, int ExecInt = 1, List<shipping_order_detail> shipOrderDetailList = null, shipping_process shippingProcess = null, List<shipping_process_list> shippingProcessList = null, List<int> steps = null, string operationlog = null, List<shipping_operation> operations = null)
        {
            string result = string.Empty;
            var shipOrderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var shipOrderDetailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var shippingProcessRepository = unity.Resolve<CrudRepository<shipping_process>>();
            var shippingProcessListRepository = unity.Resolve<CrudRepository<shipping_process_list>>();
            var owneropsetdulerepository = unity.Resolve<CrudRepository<owner_op_setting_udf>>();// 返回订单操作流程设置-扩展
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            try
            {
                // Step codes keyed by the code as a string. Used later to decide whether a
                // previous step's status comes from owner settings, and to name the step in the
                // log.
                var stepExecDic = CommonMethod.GetSysCodeDictonary("ExecuteOpStep", unity);
                if (shippingProcess == null)
                {
                    shippingProcess = shippingProcessRepository.GetByID(shippingorderid);
                }
                if (shippingProcessList == null)
                {
                    // Sorted by SEQ_NO after loading, because the step-back logic below relies on
                    // list position following sequence order.
                    shippingProcessList = shippingProcessListRepository.GetByQuery(d => d.ORDER_ID == shippingorderid).ToList().OrderBy(o => o.SEQ_NO).ToList();
                }
                else
                {
                    // A supplied list is sorted into a new list, but the row objects are shared,
                    // so the changes made below are visible in the caller's rows.
                    shippingProcessList = shippingProcessList.OrderBy(o => o.SEQ_NO).ToList();
                }
                // Taken before any status is changed. CheckProcessList compares the current rows
                // against it so that only rows whose status or dates moved get stamped.
                var oldProcess = WmsAutoMapper.Mapper.Map<List<shipping_process_list>,List<shipping_process_list>>(shippingProcessList);
                if (shipOrderDetailList == null)
                {
                    shipOrderDetailList = shipOrderDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid).ToList();
                }
                // Stockup progress is measured by quantity instead of by order status, and in this
                // branch the stockup row is the only row updated.
                if (operationstatus == OrderOptionStep.Stockup)
                {
                    // Each line counts at most its ordered quantity, so overstock on one line
                    // cannot hide a shortage on another. Example: lines ordered 10 and 5 with
                    // stockup 12 and 2 give 10 + 2 = 12 against 15, so the step becomes
                    // Processing.
                    var totalQtyAvail = shipOrderDetailList.Sum(s => s.STOCKUP_QTY > s.ORDER_QTY ? s.ORDER_QTY : s.STOCKUP_QTY);//实际分配库存量
                    var totalOrderDetailQty = shipOrderDetailList.Sum(s => s.ORDER_QTY); //订单明细总计
                    var update = shippingProcessList.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Stockup);
                    // When the step list has no stockup row, neither a row nor the order's
                    // STOCKUP_STATUS_SC is changed.
                    if (update != null)
                    {
                        if (totalQtyAvail > 0 && totalQtyAvail < totalOrderDetailQty)
                        {
                            shippingOrdermModel.STOCKUP_STATUS_SC = ProcessStatus.Processing;
                            update.PROCESS_STATUS = ProcessStatus.Processing;
                            // An existing begin time is kept, so repeated partial stockups do not
                            // move it forward.
                            update.EXECUTE_B_DATE = update.EXECUTE_B_DATE ?? DateTime.Now;
                            update.EXECUTE_E_DATE = null;
                        }
                        else if (totalQtyAvail > 0 && totalQtyAvail >= totalOrderDetailQty)
                        {
                            shippingOrdermModel.STOCKUP_STATUS_SC = ProcessStatus.Complete;
                            update.PROCESS_STATUS = ProcessStatus.Complete;
                            update.EXECUTE_E_DATE = DateTime.Now;
                            update.EXECUTE_B_DATE = update.EXECUTE_B_DATE ?? DateTime.Now;
                        }
                        else //库存量没有
                        {
                            // A total of zero, including an order with no lines, resets the step
                            // to New with both dates cleared.
                            shippingOrdermModel.STOCKUP_STATUS_SC = ProcessStatus.New;
                            update.PROCESS_STATUS = ProcessStatus.New;
                            update.EXECUTE_B_DATE = null;
                            update.EXECUTE_E_DATE = null;
                        }
                        AutoFillModelData(update);
                    }
                }
                else
                {
                    foreach (var item in shippingProcessList)
                    {
                        // Rows whose step code equals the Closed or Cancelled status value are
                        // left as they are.
                        if (!string.IsNullOrEmpty(item.PROCESS_STATUS.ToString()))
                        {
                            if (item.EXECUTE_OPSTEP_SC.Equals(CommonStatus.Closed))
                            {
                                continue;
                            }
                            else if (item.EXECUTE_OPSTEP_SC.Equals(CommonStatus.Cancelled))
                            {
                                continue;
                            }
                        }
                        // The New step is never recalculated here, and the stockup step is handled
                        // only in the stockup branch above.
                        if (!item.EXECUTE_OPSTEP_SC.Equals(OrderOptionStep.New))
                        {
                            //备货已改
                            if (item.EXECUTE_OPSTEP_SC.Equals(OrderOptionStep.Stockup))
                            {
                                continue;
                            }

                            // A row is skipped when it already has an end date, is Complete and is
                            // not the step being operated on. Finished earlier steps keep their
                            // times, while the current step and any unfinished step are
                            // recalculated.
                            if (!(!item.EXECUTE_E_DATE.HasValue || item.PROCESS_STATUS != ProcessStatus.Complete || item.EXECUTE_OPSTEP_SC == operationstatus))
                            {
                                continue;
                            }
                            else
                            {
                                var status = GetShippingOrderStatus(shippingorderid, unity, shipOrderDetailList, item.EXECUTE_OPSTEP_SC);
                                // When moving back, the step described as "落箱" keeps its current
                                // state.
                                if (item.EXECUTE_OPSTEP_DESCR == "落箱")
                                {
                                    if (oldstatus > orderstatus)
                                        continue;
                                }

                                // New clears both dates. Any partial order status makes the step
                                // Processing and keeps an existing begin date. Every other status
                                // counts as Complete and fills any missing begin or end date with
                                // the current time.
                                if (status.Equals(OrderStatus.New))
                                {
                                    item.PROCESS_STATUS = ProcessStatus.New;
                                    item.EXECUTE_B_DATE = null;
                                    item.EXECUTE_E_DATE = null;
                                }
                                else if (status == OrderStatus.PartAllocated || status == OrderStatus.PartPicked || status == OrderStatus.PartReviewed || status == OrderStatus.PartHands || status == OrderStatus.PartOrderLoading || status == OrderStatus.PartShipped)
                                {
                                    item.PROCESS_STATUS = ProcessStatus.Processing;
                                    item.EXECUTE_B_DATE = item.EXECUTE_B_DATE ?? DateTime.Now;
                                    item.EXECUTE_E_DATE = null;
                                }
                                else if (status != OrderStatus.PartAllocated && status != OrderStatus.PartPicked && status != OrderStatus.PartReviewed && status != OrderStatus.PartHands && status != OrderStatus.PartOrderLoading && status != OrderStatus.PartShipped)
                                {
                                    item.PROCESS_STATUS = ProcessStatus.Complete;
                                    item.EXECUTE_E_DATE = item.EXECUTE_E_DATE ?? DateTime.Now;
                                    item.EXECUTE_B_DATE = item.EXECUTE_B_DATE ?? DateTime.Now;
                                }
                                else
                                {
                                    item.EXECUTE_B_DATE = null;
                                    item.EXECUTE_E_DATE = null;
                                }
                            }
                        }
                    }
                }

                #region 动态更改流程
                // Stamps each row that differs from the earlier snapshot in status, begin date or
                // end date.
                CheckProcessList(unity, oldProcess, shippingProcessList);
                #endregion

                #region 更改订单操作流程
                // The header's flow summary is rebuilt with type "OT" from the rows as updated
                // above.
                shippingProcess.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingorderid, shippingProcess.ORDER_OPERATION_FLOW, shippingProcessList, "OT");
                #endregion

                #region 获取变更步骤
                shipping_process_list processModel;
                // A container operation is found by the step's description, and any other
                // operation by the step whose code equals operationstatus. If nothing matches,
                // processModel is null, and the exception raised where it is first used comes back
                // as the result message.
                if (operationstatus == OrderStatus.ShippingContainer)
                {
                    processModel = shippingProcessList.FirstOrDefault(f => f.EXECUTE_OPSTEP_DESCR == "落箱");
                }
                else
                {
                    processModel = shippingProcessList.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == operationstatus);
                }

                //处理更新订单到上一步操作
                if (oldstatus > orderstatus)
                {
                    // On a move back, when the target step is New and is not the first step, the
                    // order status is taken from the step just before it.
                    if (processModel.PROCESS_STATUS == ProcessStatus.New && shippingProcessList[0].EXECUTE_OPSTEP_SC != processModel.EXECUTE_OPSTEP_SC)
                    {
                        // Finds the position of the target step, then steps back one to read the
                        // step before it. Example: with steps at positions 0, 1, 2 and the target
                        // at 2, seq ends at 1. A target that is the first step has no step before
                        // it and is not handled here.
                        int seq = -1;
                        foreach (var item in shippingProcessList)
                        {
                            seq++;
                            if (item.EXECUTE_OPSTEP_SC == processModel.EXECUTE_OPSTEP_SC)
                            {
                                break;
                            }
                        }
                        seq--;
                        int laststepcode = shippingProcessList[seq].EXECUTE_OPSTEP_SC;
                        int laststatus = shippingProcessList[seq].PROCESS_STATUS;
                        // Only a previous step that is not in the ExecuteOpStep codes takes its
                        // order status from the owner's custom settings, matched by the process's
                        // OOPS_GUID and the step code.
                        if (!stepExecDic.ContainsKey(laststepcode.ToString()))
                        {
                            var owneropsetdulelist = owneropsetdulerepository.GetByQuery(d => d.OOPS_GUID == shippingProcess.OOPS_GUID && d.EXECUTE_STEP_CODE == laststepcode.ToString());
                            if (owneropsetdulelist != null && owneropsetdulelist.Count > 0)
                            {
                                // A completed previous step sets the order to the setting's
                                // COMPLETE_STATUS, and a processing one sets it to PART_STATUS.
                                // Any other state, or an empty setting, leaves the order status
                                // unchanged. Non-numeric text makes int.Parse throw, and that
                                // message is returned.
                                if (laststatus == ProcessStatus.Complete && !string.IsNullOrEmpty(owneropsetdulelist[0].COMPLETE_STATUS))
                                {
                                    shippingOrdermModel.ORDER_STATUS_SC = int.Parse(owneropsetdulelist[0].COMPLETE_STATUS);
                                }
                                else if (laststatus == ProcessStatus.Processing && !string.IsNullOrEmpty(owneropsetdulelist[0].PART_STATUS))
                                {
                                    shippingOrdermModel.ORDER_STATUS_SC = int.Parse(owneropsetdulelist[0].PART_STATUS);
                                }
                            }
                        }
                    }
                }

                // The row whose SEQ_NO is exactly 10 higher counts as the next step. When
                // IsUdfAutoNextProcess returns "AutoPackingOfWholePackage", the operation is
                // picking and that row exists, whole-package packing runs for it automatically.
                if (processModel.PROCESS_STATUS == ProcessStatus.Complete && !IsForward)
                {
                    var nextProcess = shippingProcessList.FirstOrDefault(q => q.SEQ_NO == processModel.SEQ_NO + 10);
                    string autoNextProcess = IsUdfAutoNextProcess(unity, shippingorderid, shippingProcess, shippingProcessList, processModel, IsForward);
                    if (!string.IsNullOrEmpty(autoNextProcess) && autoNextProcess == "AutoPackingOfWholePackage" && operationstatus == OrderStatus.Picked && nextProcess != null)
                    {
                        AutoPackingOfWholePackage(unity, shippingorderid, nextProcess.EXECUTE_OPSTEP_SC);
                    }
                }
                #endregion

                // The operation log is written only when _isWriteOperation is set.
                if (_isWriteOperation)
                {
                    // ExecInt 2 gives "BaseInfoService_000216", 1 gives no operation code, and any
                    // other value gives "Outbound_000111".
                    var operationSCCode = ExecInt == 2 ? "BaseInfoService_000216" : ExecInt == 1 ? string.Empty : "Outbound_000111";
                    // The "{1} {2} {3}" template is filled from the comma-separated codes: a fixed
                    // phrase, a direction phrase chosen by IsForward, and the step name looked up
                    // in stepExecDic by operationstatus. A non-empty operationlog is appended
                    // inside 【】.
                    ShippingOrderOperationNew(shippingorderid, operationSCCode, "Outbound_000112", "{1} {2} {3}" + (string.IsNullOrEmpty(operationlog) ? "" : "【" + operationlog + "】"), "Outbound_000112" + "," + (!IsForward ? "Outbound_000113" : "Outbound_000114") + "," + stepExecDic[operationstatus.ToString()].ToString(), unity, unitOfWork, operations: operations);
                }
            }
            catch (Exception e)
            {
                // Rows changed before a failure stay changed in memory. Only the message reports
                // that the run did not finish.
                result += e.Message;
            }
            return result;
        }
        /// <summary>
        /// 动态处理分拣流程
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="oldProcess"></param>
        /// <param name="newProcess"></param>
        private void CheckProcessList(IWmsWorkContext unity, List<shipping_process_list> oldProcess, List<shipping_process_list> newProcess)
        {
            // Pairs each row with its snapshot by order id and step code. First throws when the
            // snapshot lacks such a row, so both lists must hold the same steps.
            foreach (var item in newProcess)
            {
                var old = oldProcess.First(f => f.ORDER_ID == item.ORDER_ID && f.EXECUTE_OPSTEP_SC == item.EXECUTE_OPSTEP_SC);
                if (old.PROCESS_STATUS == item.PROCESS_STATUS
                    && old.EXECUTE_B_DATE == item.EXECUTE_B_DATE
                    && old.EXECUTE_E_DATE == item.EXECUTE_E_DATE)
                {
                    continue;
                }
                CommonMethod.AutoFillModelData(item, unity);
            }
        }
        /// <summary>
        /// 当前流程
        /// </summary>
        /// <param name="shippingOrdermModel"></param>
        /// <param name="item"></param>
        private void ProcessStockupStatus(shipping_order shippingOrdermModel, shipping_process_list item)
        {
            // Rows other than stockup are left unchanged. A full stockup completes the step, a
            // partial stockup makes it Processing, and anything else resets it to New with its
            // dates cleared.
            if (item.EXECUTE_OPSTEP_SC.Equals(OrderOptionStep.Stockup))
            {
                //备货已改
                if (shippingOrdermModel.STOCKUP_STATUS_SC == OrderStockupStatus.Stockup)
                {
                    item.PROCESS_STATUS = ProcessStatus.Complete;
                    item.EXECUTE_E_DATE = item.EXECUTE_E_DATE ?? DateTime.Now;
                    item.EXECUTE_B_DATE = item.EXECUTE_B_DATE ?? DateTime.Now;
                }
                else if (shippingOrdermModel.STOCKUP_STATUS_SC == OrderStockupStatus.PartStockup)
                {
                    item.PROCESS_STATUS = ProcessStatus.Processing;
                    item.EXECUTE_B_DATE = item.EXECUTE_B_DATE ?? DateTime.Now;
                    item.EXECUTE_E_DATE = null;
                }
                else
                {
                    item.PROCESS_STATUS = ProcessStatus.New;
                    item.EXECUTE_B_DATE = null;
                    item.EXECUTE_E_DATE = null;
                }
            }
        }

        /// <summary>
        /// 更新分布流程: the order header as given (and its lines when given) stand for the stored
        /// rows; the rest is read through repo.
        /// </summary>
        public void UpdateShippingOrderProcess(shipping_order order, IWmsWorkContext unity, CrudRepositoryBase repo = null, List<int> steps = null, List<shipping_order_detail> details = null)
        {
            // When repo is null, one is resolved from unity. Registering the order makes the cache
            // use this instance as the header.
            var relatedData = new CacheShippingOrderRelatedData(repo ?? unity.Resolve<CrudRepositoryBase>(), new UnitOfWorkWrap<scmwmsContext>(unity));
            relatedData.Register(order);
            if (details != null)
            {
                // Lines are handed to the cache only when supplied, together with the same order
                // as the header for that id.
                relatedData.Fill(new List<string> { order.SHIPPING_ORDER_ID }, new List<shipping_order> { order }, details: details);
            }
            UpdateShippingOrderProcess(unity, relatedData, steps);
        }

        /// <summary>
        /// 更新分布流程 手持
        /// </summary>
        /// <param name="unity">unity</param>
        /// <param name="relatedData">订单数据模型缓存</param>
        /// <param name="steps">指定变更的步骤代码,如果为NULL则变更所有</param>
        public void UpdateShippingOrderProcess(IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData, List<int> steps = null)
        {
            var shippingProcess = relatedData.GetOrderProcess();
            // Each key is converted with Convert.ToInt32, and only these step codes are ever
            // recalculated below.
            var stepExec = CommonMethod.GetSysCodeDictonary("ExecuteOpStep", unity).Select(s => Convert.ToInt32(s.Key)).ToList();
            var allProcessList = relatedData.GetAllProcess();

            foreach (var item in allProcessList)
            {
                // A null steps list selects every step. A non-null list limits the update to the
                // codes it contains.
                if ((steps == null || steps.Contains(item.EXECUTE_OPSTEP_SC)) && stepExec.Contains(item.EXECUTE_OPSTEP_SC))
                {
                    if (!string.IsNullOrEmpty(item.PROCESS_STATUS.ToString()))
                    {
                        if (item.EXECUTE_OPSTEP_SC.Equals(CommonStatus.Closed))
                        {
                            continue;
                        }
                        else if (item.EXECUTE_OPSTEP_SC.Equals(CommonStatus.Cancelled))
                        {
                            continue;
                        }
                    }

                    if (!item.EXECUTE_OPSTEP_SC.Equals(OrderOptionStep.New))
                    {
                        // The wave step is never recalculated here.
                        if (item.EXECUTE_OPSTEP_SC.Equals(OrderOptionStep.Wave))
                        {
                            continue;
                        }

                        //备货，手持流程增加备货状态
                        if (item.EXECUTE_OPSTEP_SC.Equals(OrderOptionStep.Stockup))
                        {
                            // Stockup follows the order's STOCKUP_STATUS_SC through
                            // ProcessStockupStatus instead of the order status.
                            ProcessStockupStatus(relatedData.GetOrder(), item);
                            continue;
                        }

                        var status = GetShippingOrderStatus(unity, relatedData, item.EXECUTE_OPSTEP_SC);
                        // A step not yet started stays New when the order is closed and the step's
                        // code is below the closed value.
                        if (status == CommonStatus.Closed && item.EXECUTE_OPSTEP_SC < status && item.PROCESS_STATUS == ProcessStatus.New)
                        {
                            continue;
                        }

                        // Same status mapping as in the first overload. Here, though, completed
                        // steps are recalculated too, because there is no skip for finished rows.
                        if (status.Equals(OrderStatus.New))
                        {
                            item.PROCESS_STATUS = ProcessStatus.New;
                            item.EXECUTE_B_DATE = null;
                            item.EXECUTE_E_DATE = null;
                        }
                        else if (status == OrderStatus.PartAllocated || status == OrderStatus.PartPicked || status == OrderStatus.PartReviewed || status == OrderStatus.PartHands || status == OrderStatus.PartOrderLoading || status == OrderStatus.PartShipped)
                        {
                            item.PROCESS_STATUS = ProcessStatus.Processing;
                            item.EXECUTE_B_DATE = item.EXECUTE_B_DATE ?? DateTime.Now;
                            item.EXECUTE_E_DATE = null;
                        }
                        else if (status != OrderStatus.PartAllocated && status != OrderStatus.PartPicked && status != OrderStatus.PartReviewed && status != OrderStatus.PartHands && status != OrderStatus.PartOrderLoading && status != OrderStatus.PartShipped)
                        {
                            item.PROCESS_STATUS = ProcessStatus.Complete;
                            item.EXECUTE_E_DATE = item.EXECUTE_E_DATE ?? DateTime.Now;
                            item.EXECUTE_B_DATE = item.EXECUTE_B_DATE ?? DateTime.Now;
                        }
                        else
                        {
                            item.EXECUTE_B_DATE = null;
                            item.EXECUTE_E_DATE = null;
                        }

                        // Every recalculated row is stamped, whether or not its values changed,
                        // unlike the snapshot check in the first overload.
                        AutoFillModelData(item);
                    }
                }
            }

            // The flow summary is rebuilt from all rows, including the ones skipped above.
            shippingProcess.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(relatedData.OrderId, shippingProcess.ORDER_OPERATION_FLOW, allProcessList, "OT");
        }
    }
}

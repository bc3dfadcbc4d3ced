/*
 * Confirms and cancels putaway tasks for assembly orders, and closes assembly orders in batches.
 * Each id in the input list is handled in its own database transaction: the record is loaded, Init
 * and CheckExist are called with its assembly id, and then detail rows, order status, inventory
 * and the operation log are updated before the unit of work and the transaction are committed.
 * Every method calls Init and CheckExist before it reads _assemblyOrder, PutawayDetails or
 * ManufacturePlan, so that order of calls must be kept. The methods report failures differently:
 * AssemblyPutaway rethrows and stops, CancelAssemblyPutaway appends the message and goes on, and
 * AssemblyOrderClose records one SyncResult per id.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Models;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.VAS;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.VAS;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.VAS;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class AssemblyService : BaseVasService, IAssemblyService, IHasGenerateLot
    {
        /// <summary>
        /// Confirms each putaway task id in turn. result is set only just before a throw, so a
        /// normal return gives an empty string. A failure stops the loop, but ids committed before
        /// it stay committed.
        /// </summary>
        public string AssemblyPutaway(List<string> putPickId)
        {
            var result = string.Empty;
            var loginUser = UserContext.GetLoginUser();
            var userId = UserContext.GetUserSessionID();
            // Both helpers are resolved once and reused for every id in the loop.
            var invTm = _unity.Resolve<InvTransRecord>();
            var invSvr = _unity.Resolve<InboundFunction>();

            // A null or empty list does nothing and returns an empty string.
            if (putPickId != null && putPickId.Count > 0)
            {
                for (var i = 0; i < putPickId.Count; i++)
                {
                    // One transaction per id: if the third id fails, only its changes are rolled
                    // back.
                    using (var ts = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            //验证明细状态，明细中某些字段取值
                            var putawayTaskId = putPickId[i];
                            var putdetail = _repo.GetByID<assembly_putaway_detail>(putawayTaskId);
                            if (putdetail == null)
                            {
                                // The catch below catches this exception, rolls back and rethrows
                                // it with a prefix.
                                result = C.R("VAS_000071");
                                throw new BusinessException(C.R(result));
                            }
                            // Only tasks in status "10" or "20" can be confirmed; any other
                            // status, such as an already finished task, is rejected.
                            if (putdetail.PT_STATUS_SC != "10" && putdetail.PT_STATUS_SC != "20")
                            {
                                result = C.R("VAS_000072");
                                throw new BusinessException(C.R(result));
                            }
                            // Must run before the order status update and the log entry below,
                            // which read the order state.
                            this.Init(putdetail.ASSEMBLY_ID);
                            this.CheckExist();

                            //修改输入表
                            putdetail.PT_STATUS_SC = ProcessStatus.Complete.ToString();
                            putdetail.UPDATED_BY = loginUser.UserID;
                            putdetail.UPDATED_DATE = DateTime.Now;
                            _repo.Update(putdetail);
                            //修改输出表
                            var assemblyDetail = _repo.Get<assembly_detail>(s => s.ASSEMBLY_ID == putdetail.ASSEMBLY_ID && s.LINE_ID == putdetail.LINE_ID);
                            assemblyDetail.PT_STATUS_SC = ProcessStatus.Complete.ToString();
                            assemblyDetail.UPDATED_BY = loginUser.UserID;
                            assemblyDetail.UPDATED_DATE = DateTime.Now;
                            _repo.Update<assembly_detail>(assemblyDetail);
                            //修改订单
                            UpdateOrderStatus(AssemblyOrderStatus.Putaway);

                            //更新到库存里
                            var putTask = WmsAutoMapper.Mapper.Map<assembly_putaway_detail, putaway_task_detail>(putdetail);
                            putTask.PUTAWAY_QTY = putdetail.PUTAWAY_QTY;
                            putTask.TO_LOT = putdetail.LOT;
                            putTask.TO_KEY_LOT = putdetail.KEY_LOT;
                            // First records the inventory transaction, then applies the positive
                            // putaway quantity through the inventory procedure as a Putaway
                            // operation.
                            invTm.InsertPutawayInvTrans(_unity, _unitofWork, putTask);
                            invTm.ExecuteSpInventory(_unitofWork, putTask, $"{nameof(putaway_task_detail)}", "N",
                                InvOperationType.Putaway, CommonMethod.GetDecValue(putTask.PUTAWAY_QTY));
                            //生成操作日志
                            _operationLogProcessor.Log(
                            new OperationInfo()
                            {
                                BussnessId = _assemblyOrder.ASSEMBLY_ID,
                                OperationModule = OperationModule.ASSEMBLY,
                                Operation = Operation.ConfirmPutaway
                            });

                            // The unit of work is committed first, then the database transaction
                            // it runs in.
                            _unitofWork.Commit();
                            ts.Commit();

                            //更新sku loc 上架库位
                            var skuLoc = new sku_loc();
                            skuLoc.OWNER_ID = putTask.OWNER_ID;
                            skuLoc.SKU_ID = putTask.SKU_ID;
                            skuLoc.LAST_PT_LOC = putTask.TO_LOC;
                            invSvr.UpdataSkuLoc(skuLoc, loginUser, userId, null);
                        }
                        catch (Exception ex)
                        {
                            // Rolls back this id's work and rethrows with the "异常：" prefix, so
                            // later ids in the list are not processed.
                            ts.Rollback();
                            result = "异常：" + ex.Message.ToString();
                            throw new BusinessException(C.R(result));
                        }
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Reverses putaway tasks that are not yet complete or closed. It takes the quantity back
        /// out of inventory, recomputes the status of the assembly line and deletes the task. A
        /// failing id adds its message to the result and the loop moves on, so an empty return
        /// means every id succeeded.
        /// </summary>
        public string CancelAssemblyPutaway(List<string> putPickId)
        {
            var result = string.Empty;
            var usr = UserContext.GetLoginUser();
            var invTm = _unity.Resolve<InvTransRecord>();
            var nextGen = _unity.Resolve<NextNumGenService>();

            if (putPickId != null && putPickId.Count > 0)
            {
                for (var i = 0; i < putPickId.Count; i++)
                {
                    var id = putPickId[i];
                    using (var ts = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            var putawayDetail = _repo.GetByID<assembly_putaway_detail>(id);
                            // Tasks already Complete or Closed cannot be cancelled.
                            if (putawayDetail.PT_STATUS_SC == PutawayStatus.Complete.ToString()
                                || putawayDetail.PT_STATUS_SC == PutawayStatus.Closed.ToString())
                            {
                                //完成的上架任务不能取消
                                throw new BusinessException(C.R("VAS_000074"));
                            }
                            // Must run before PutawayDetails is read below.
                            this.Init(putawayDetail.ASSEMBLY_ID);
                            this.CheckExist();
                            //删除库存交易
                            var putTask = WmsAutoMapper.Mapper.Map<assembly_putaway_detail, putaway_task_detail>(putawayDetail);
                            putTask.PUTAWAY_QTY = putawayDetail.PUTAWAY_QTY;
                            putTask.TO_LOT = putawayDetail.LOT;
                            putTask.TO_KEY_LOT = putawayDetail.KEY_LOT;
                            // The quantity is negated to undo the earlier booking: a PUTAWAY_QTY
                            // of 5 is applied as -5, under the PutawayTask operation type.
                            invTm.ExecuteSpInventory(_unitofWork, putTask, $"{nameof(putaway_task_detail)}", "N"
                                , InvOperationType.PutawayTask, -1 * CommonMethod.GetDecValue(putawayDetail.PUTAWAY_QTY));
                            //修改输出状态
                            var assemblyDetail = _repo.Get<assembly_detail>(q => q.ASSEMBLY_ID == putawayDetail.ASSEMBLY_ID && q.LINE_ID == putawayDetail.LINE_ID);
                            //对应同一个assembly出库任务，没有相关上架任务的，必定是New；如果有相关上架任务的且全是New的也为New
                            PutawayDetails.Remove(putawayDetail);
                            // Example: if the remaining tasks are New and Processing, the line
                            // becomes Processing. If they are all New, or none are left, it goes
                            // back to New.
                            if (PutawayDetails.Any(p => p.PT_STATUS_SC != PutawayStatus.New.ToString()))
                            {
                                // 如果存在其他任意上架任务不是取消的，则为执行中状态
                                assemblyDetail.PT_STATUS_SC = PutawayStatus.Processing.ToString();
                            }
                            else
                            {
                                assemblyDetail.PT_STATUS_SC = PutawayStatus.New.ToString();
                            }
                            // The recomputed line status is saved before the task row is deleted,
                            // all in the same transaction.
                            _repo.Update(assemblyDetail);
                            _repo.Delete(putawayDetail);
                            //修改订单状态
                            UpdateOrderStatus(AssemblyOrderStatus.Putaway, false);
                            //生成操作日志
                            _operationLogProcessor.Log(
                            new OperationInfo()
                            {
                                BussnessId = _assemblyOrder.ASSEMBLY_ID,
                                OperationModule = OperationModule.ASSEMBLY,
                                Operation = Operation.CancelPutaway
                            });
                            _unitofWork.Commit();
                            ts.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Only this id is rolled back. Its message is appended without a
                            // separator, and the loop continues.
                            ts.Rollback();
                            result += ex.Message.ToString();
                        }
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Closes each order whose status is New, Assemlby or Putaway, and returns one SyncResult
        /// per id with IS_OK "Y" or "N". A null or empty list returns an empty list.
        /// </summary>
        public List<SyncResult> AssemblyOrderClose(List<string> assemblyId)
        {
            var result = string.Empty;
            //批量取消组装工单
            var retList = new List<SyncResult>();
            if (assemblyId == null || assemblyId.Count <= 0)
            {
                return retList;
            }
            foreach (var id in assemblyId)
            {
                using (var ts = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // Orders are loaded and checked one at a time because lower-level states
                        // can change while the batch runs.
                        Init(id);
                        //检查订单
                        CheckExist();
                        //注意，下面检查到下层状态会动态变化，所以需要逐个检查并且关闭
                        //组装订单已经完成不能再关闭
                        if (!_assemblyOrder.ASSEMBLY_STATUS.Equals(AssemblyOrderStatus.New) &&
                            !_assemblyOrder.ASSEMBLY_STATUS.Equals(AssemblyOrderStatus.Assemlby) &&
                            !_assemblyOrder.ASSEMBLY_STATUS.Equals(AssemblyOrderStatus.Putaway))
                        {
                            throw new BusinessException(C.R("VAS_000076"));//组装订单已完成不能再关闭
                        }

                        //修改组装状态表
                        var assemblyStatus = _repo.GetByQuery<assembly_status>(s => s.ORDER_ID == _assemblyOrder.ASSEMBLY_ID && s.STATUS == AssemblyOrderStatus.Closed, true).FirstOrDefault();
                        _assemblyOrder.ASSEMBLY_STATUS = AssemblyOrderStatus.Closed;
                        if (assemblyStatus != null)
                        {
                            assemblyStatus.EXECUTE_B_DATE = DateTime.Now;
                            assemblyStatus.EXECUTE_E_DATE = DateTime.Now;
                            assemblyStatus.EXECUTE_BY = User.UserID;
                            assemblyStatus.UPDATED_DATE = DateTime.Now;
                            assemblyStatus.UPDATED_BY = User.UserID;
                            _repo.Update(assemblyStatus);
                        }
                        _repo.Update(_assemblyOrder);
                        //生成操作日志
                        _operationLogProcessor.Log(
                            new OperationInfo()
                            {
                                BussnessId = _assemblyOrder.ASSEMBLY_ID,
                                OperationModule = OperationModule.ASSEMBLY,
                                Operation = Operation.Close
                            });
                        //操作数据库
                        _unitofWork.Commit();
                        //关闭上层关系
                        if (ManufacturePlan != null)
                        {
                            _planService.Close(ManufacturePlan.MANUFACTURE_PLAN_ID, false);
                            _requirementService.Close(ManufacturePlan.MANUFACTURE_REQUIRED_ID, false);
                        }
                        ts.Commit();
                        // On success, the warehouse and assembly id come from the loaded order.
                        // The line id is always "0" because the result is per order.
                        retList.Add(new SyncResult
                        {
                            WH_ID = _assemblyOrder.WH_ID,
                            DATA_ID = _assemblyOrder.ASSEMBLY_ID,
                            DATA_LINE_ID = "0",
                            IS_OK = "Y",
                            ERROR_MSG = "",
                        });
                    }
                    catch (Exception ex)
                    {
                        ts.Rollback();
                        // On failure WH_ID is left empty, because the order may not have loaded.
                        // DATA_ID is the input id, and the message is built from VAS_000062 with
                        // the id and the error text.
                        retList.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = id,
                            DATA_LINE_ID = "0",
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("VAS_000062"), id, ex.Message),
                        });
                    }
                }
            }
            return retList;
        }
    }
}
